using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>
    /// Links one workspace to one Facebook Page (and its linked Instagram account) through the
    /// connection service. The grant is kept in a per-user DPAPI vault file in the data root; a
    /// second client with instagramOnly set keeps a directly connected Instagram account in its own
    /// vault beside it.
    /// </summary>
    public sealed partial class MetaConnectionClient
    {
        readonly MetaBrokerConfig config;
        readonly Uri broker;
        readonly string root;
        readonly IAccountTransport transport;
        readonly string version;
        readonly Func<string, bool> launch;
        readonly bool instagramOnly;
        readonly TimeSpan pollInterval = TimeSpan.FromSeconds(2);
        MetaConnectionClient instagram;

        public MetaConnectionClient(MetaBrokerConfig config, string rootDirectory, IAccountTransport transport, Func<string, bool> isLoopback)
            : this(config, rootDirectory, transport, isLoopback, false) { }
        MetaConnectionClient(MetaBrokerConfig config, string rootDirectory, IAccountTransport transport, Func<string, bool> isLoopback, bool instagramOnly)
        {
            ValidateConfiguration(config);
            if (string.IsNullOrWhiteSpace(rootDirectory) || transport == null || isLoopback == null) throw new ArgumentException("Connection dependencies are required.");
            this.config = config;
            broker = new Uri(config.BaseUrl);
            root = Path.GetFullPath(rootDirectory);
            this.transport = transport;
            version = config.GraphVersion;
            launch = isLoopback;
            this.instagramOnly = instagramOnly;
        }

        /// <summary>
        /// The service must be a bare HTTPS origin on port 443 without user info, query or
        /// fragment; the app id is 1 to 40 digits and the Graph version looks like "v21.0".
        /// </summary>
        public static void ValidateConfiguration(MetaBrokerConfig config)
        {
            Uri u; IPAddress address;
            if (config == null || !Uri.TryCreate(config.BaseUrl, UriKind.Absolute, out u) || u.Scheme != "https" || u.Port != 443 || u.Query != "" || u.Fragment != "" || u.UserInfo != "" || u.Host == "localhost" || u.Host.EndsWith(".localhost", StringComparison.Ordinal) || IPAddress.TryParse(u.Host, out address))
                throw new ArgumentException("Configure the real HTTPS Meta connection service, without a client secret.");
            if (!Regex.IsMatch(config.AppId ?? "", "^[0-9]{1,40}$")) throw new ArgumentException("Enter the numeric Meta app id.");
            if (!Regex.IsMatch(config.GraphVersion ?? "", "^v[0-9]{1,3}\\.[0-9]{1,2}$")) throw new ArgumentException("Enter the Graph API version, for example v21.0.");
        }

        /// <summary>The client for the directly connected Instagram account of the same workspaces.</summary>
        MetaConnectionClient InstagramClient()
        {
            if (instagramOnly) return this;
            return instagram ?? (instagram = new MetaConnectionClient(config, root, transport, launch, true));
        }

        /// <summary>
        /// Coordination is keyed by the full vault path, so the Page and the Instagram connection
        /// of a workspace each have their own gate and generation, shared by every client instance.
        /// </summary>
        ConnectionCoordination Coordination(string workspace)
        {
            string key = Path.GetFullPath(PathFor(Key(workspace)));
            ConnectionCoordination coordination;
            lock (coordinationGate)
            {
                if (!coordinations.TryGetValue(key, out coordination)) { coordination = new ConnectionCoordination(); coordinations.Add(key, coordination); }
            }
            return coordination;
        }
        SemaphoreSlim ConnectionGate(string workspace) { return Coordination(workspace).Gate; }
        int Generation(string workspace) { ConnectionCoordination coordination = Coordination(workspace); lock (coordination.Persistence) return coordination.Generation; }

        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4194304 }; }
        static string Text(Dictionary<string, object> d, string key)
        {
            object value;
            if (d == null || !d.TryGetValue(key, out value) || value == null) return null;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>A missing value gives the fallback; a present one must be 1 to fallback seconds.</summary>
        static int Seconds(Dictionary<string, object> d, string key, int fallback)
        {
            string text = Text(d, key); int value;
            if (text == null) return fallback;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 1 || value > fallback) throw new InvalidOperationException("The connection service returned an invalid lifetime.");
            return value;
        }
        /// <summary>64 lowercase hex characters of the SHA-256 of the text.</summary>
        static string Digest(string value)
        {
            return UnifiedScheduleCorrection.Hash(value);
        }
        /// <summary>
        /// Rejects blank names, names over 128 characters and names with control characters; the
        /// key is the digest, so the raw workspace never appears in a file name.
        /// </summary>
        static string Key(string workspace)
        {
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128 || workspace.Any(char.IsControl)) throw new ArgumentException("A valid workspace is required.");
            return Digest(workspace);
        }
        string PathFor(string key) { return Path.Combine(root, (instagramOnly ? "instagram-" : "meta-") + key + ".vault"); }
        byte[] Entropy(string workspace) { return Encoding.UTF8.GetBytes("M&M|MetaConnection|" + (instagramOnly ? "instagram" : "page") + "|" + workspace + "|" + broker.AbsoluteUri); }

        /// <summary>
        /// Reads the vault, falling back to the ".bak" copy kept by the last save when the main
        /// file is missing or unreadable. No file gives null; files that will not decrypt throw.
        /// </summary>
        MetaConnectionVault Load(string workspace)
        {
            string file = PathFor(Key(workspace));
            bool found = false;
            foreach (string path in new[] { file, file + ".bak" })
            {
                if (!File.Exists(path)) continue;
                found = true;
                try
                {
                    MetaConnectionVault vault = Json().Deserialize<MetaConnectionVault>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(workspace), DataProtectionScope.CurrentUser)));
                    if (vault != null && vault.Workspace == workspace) return vault;
                }
                catch (CryptographicException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            if (found) throw new InvalidOperationException("The protected Meta connection could not be read. Reconnect the intended account.");
            return null;
        }
        MetaConnectionVault Require(string workspace)
        {
            MetaConnectionVault vault = Load(workspace);
            if (vault == null) throw new InvalidOperationException(ExpiredMessage(vault));
            return vault;
        }
        string ExpiredMessage(MetaConnectionVault vault)
        {
            string name = instagramOnly ? "Instagram" : "Meta";
            return vault == null ? "Connect " + name + " first." : name + " authorization expired. Reconnect the intended account.";
        }

        /// <summary>
        /// Writes the vault only if no Disconnect happened since the caller captured the
        /// generation; the check and the write run under the lock Disconnect takes. The previous
        /// file is kept as ".bak".
        /// </summary>
        void SaveCurrent(string workspace, MetaConnectionVault vault, int generation, CancellationToken cancel)
        {
            lock (Coordination(workspace).Persistence)
            {
                cancel.ThrowIfCancellationRequested();
                if (Generation(workspace) != generation) throw new InvalidOperationException("The Meta connection was disconnected while this request was running.");
                if (vault == null || vault.Workspace != workspace) throw new InvalidOperationException("The Meta connection belongs to another workspace.");
                Directory.CreateDirectory(root);
                string file = PathFor(Key(workspace)), temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(vault)), Entropy(workspace), DataProtectionScope.CurrentUser);
                try
                {
                    using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                    if (File.Exists(file)) File.Replace(temporary, file, file + ".bak", true);
                    else File.Move(temporary, file);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }

        /// <summary>
        /// Lifetime of a returned grant: "expiresAt" and "dataAccessExpiresAt" are Meta's Unix
        /// stamps, 0 meaning none. A grant without a token expiry is a validation lease of one hour.
        /// </summary>
        static MetaConnectionVault ReadLifetime(Dictionary<string, object> grant, DateTime now)
        {
            long expiresAt, dataAccess;
            if (!long.TryParse(Text(grant, "expiresAt") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out expiresAt) || expiresAt < 0 || !long.TryParse(Text(grant, "dataAccessExpiresAt") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out dataAccess) || dataAccess < 0)
                throw new InvalidOperationException("Meta returned an invalid grant lifetime.");
            MetaConnectionVault vault = new MetaConnectionVault { TokenExpiresAt = expiresAt, DataAccessExpiresAt = dataAccess };
            vault.LifetimeKind = expiresAt == 0 ? "validation-lease" : "expiring";
            vault.ExpiresUtc = expiresAt == 0 ? now.AddHours(1) : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(expiresAt);
            if (vault.ExpiresUtc <= now) throw new InvalidOperationException("Meta returned an expired grant.");
            return vault;
        }

        /// <summary>
        /// The sign-in address must be Meta's own HTTPS consent page for the configured app:
        /// www.instagram.com/oauth/authorize for Instagram, www.facebook.com/.../dialog/oauth
        /// otherwise.
        /// </summary>
        void CheckAuthorization(string url, bool instagramLogin)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || u.Port != 443 || u.UserInfo != "" || u.Fragment != ""
                || (instagramLogin ? u.Host != "www.instagram.com" || u.AbsolutePath != "/oauth/authorize" : u.Host != "www.facebook.com" || !Regex.IsMatch(u.AbsolutePath, "^(/v[0-9]{1,3}\\.[0-9]{1,2})?/dialog/oauth$")))
                throw new InvalidOperationException("The connection service returned an unexpected sign-in address.");
            string clientId = u.Query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2 && p[0] == "client_id").Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();
            if (clientId != config.AppId) throw new InvalidOperationException("The connection service returned sign-in for another app.");
        }

        /// <summary>A directly connected Instagram account with no Page behind it.</summary>
        static MetaPageGrant StandaloneGrant(string instagramId, string userToken)
        {
            return new MetaPageGrant(null, null, instagramId, new string[0], userToken) { StandaloneInstagram = true };
        }

        MetaReadIdentity PageIdentity(string workspace) { MetaConnectionVault vault = Load(workspace); return vault == null ? null : vault.Identity; }
        public bool HasStandaloneInstagram(string workspace)
        {
            MetaReadIdentity identity = InstagramClient().PageIdentity(workspace);
            return identity != null && !string.IsNullOrEmpty(identity.InstagramId);
        }
        /// <summary>
        /// The selected Page's identity; a directly connected Instagram account takes the place of
        /// the Page's linked one.
        /// </summary>
        public MetaReadIdentity GetIdentity(string workspace)
        {
            MetaReadIdentity page = PageIdentity(workspace);
            if (instagramOnly || !HasStandaloneInstagram(workspace)) return page;
            MetaReadIdentity account = InstagramClient().PageIdentity(workspace);
            return new MetaReadIdentity { PageId = page == null ? null : page.PageId, PageName = page == null ? null : page.PageName, InstagramId = account.InstagramId, InstagramUsername = account.InstagramUsername, ObservedUtc = account.ObservedUtc };
        }
        /// <summary>An unexpired Page connection with explicit publishing consent and a Page token.</summary>
        public bool HasPublishingPermission(string workspace)
        {
            MetaConnectionVault vault = Load(workspace);
            return vault != null && vault.PublishingAuthorized && vault.ExpiresUtc > DateTime.UtcNow && vault.Identity != null && !string.IsNullOrEmpty(vault.SelectedPageToken);
        }
        public void DisconnectInstagram(string workspace) { InstagramClient().Disconnect(workspace); }

        /// <summary>The verified Page grant used to upload and schedule Facebook videos.</summary>
        public Task<MetaPageGrant> GetFacebookPublishingGrantAsync(string workspace, CancellationToken cancel) { return UnlockAndRepairAsync(workspace, cancel); }
        /// <summary>The verified grant for Instagram publishing, through the direct account when one is connected.</summary>
        public Task<InstagramPublishingGrant> GetInstagramPublishingGrantAsync(string workspace, CancellationToken cancel) { return CreatePagePublishingGrantAsync(workspace, cancel); }

        /// <summary>The direct Instagram account's analytics, read with its own user token.</summary>
        Task<MetaAnalyticsData> InstagramAnalyticsAsync(MetaConnectionVault vault, DateTime start, DateTime end, CancellationToken token)
        {
            return new MetaReadService(transport, version, 20).ReadAnalyticsAsync(StandaloneGrant(vault.Identity.InstagramId, vault.UserToken), start, end, token);
        }
        /// <summary>
        /// The token that may change posts of the given Instagram account: the direct account's
        /// own token when one is connected, otherwise the token of the Page it is linked to.
        /// </summary>
        async Task<string> InstagramPublishingAccessAsync(string workspace, string account, CancellationToken cancel)
        {
            MetaConnectionClient owner = HasStandaloneInstagram(workspace) ? InstagramClient() : this;
            MetaConnectionVault vault = await owner.RequireFreshAsync(workspace, cancel, true).ConfigureAwait(false);
            if (vault.Identity == null || vault.Identity.InstagramId != account) throw new InvalidOperationException("Refresh before deleting.");
            return vault.UserToken;
        }
        /// <summary>Instagram confirms a delete with {"success": true}.</summary>
        static bool InstagramMediaAccepted(AccountHttpReply reply)
        {
            Dictionary<string, object> body = InstagramGraphResponse(reply); object success;
            return body != null && body.TryGetValue("success", out success) && true.Equals(success);
        }
    }
}
