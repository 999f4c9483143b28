/*
 * Connects a validated creator workspace to one TikTok account through an HTTPS broker service,
 * keeps the resulting grant in a per-workspace file encrypted with Windows data protection, and
 * reads that account's public video list. A sign-in goes either through a browser and a loopback
 * listener (ConnectAsync) or through a QR code the broker polls (ConnectQrCoreAsync). Both ask the
 * broker to start a handoff, check what it returns, wait for the code or confirmation, and turn
 * the grant into a vault with ApplyGrant. They then check the account against TikTok's user-info
 * endpoint with Identity and write it with Save. All clients share one coordination object per
 * vault file. Its semaphore runs connect, refresh and grant operations for a workspace one at a
 * time. Its generation counter, raised by Disconnect, makes Save refuse to write for any operation
 * that began before a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>
    /// The coordination table is static, so several clients that point at the same data root share
    /// one gate and one generation counter for each workspace.
    /// </summary>
    public sealed class TikTokConnectionClient
    {
        /// <summary>
        /// The validated broker origin is the base for every broker endpoint, is written into each
        /// vault, and is mixed into the encryption entropy, so a vault saved under another broker
        /// cannot be loaded.
        /// </summary>
        private readonly Uri broker;
        private readonly string root;
        private readonly IAccountTransport transport;
        /// <summary>
        /// Returns false when the browser could not be opened, and ConnectAsync then fails before
        /// it waits for a code.
        /// </summary>
        private readonly Func<string, bool> launch;
        /// <summary>
        /// Called once per ConnectAsync to make a fresh loopback listener, which is disposed when
        /// that attempt ends.
        /// </summary>
        private readonly Func<ITikTokLoopback> callback;
        /// <summary>
        /// Gate serialises the async operations of one workspace. Persistence guards Generation and
        /// the vault file writes. Generation only grows, and a saved result counts only if it still
        /// matches the value captured when its operation began.
        /// </summary>
        private sealed class ConnectionCoordination
        {
            internal int Generation;
            internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
            internal readonly object Persistence = new object();
        }
        private static readonly object coordinationGate = new object();
        /// <summary>
        /// Entries are never removed. The key is the full vault path, compared without regard to
        /// case.
        /// </summary>
        private static readonly Dictionary<string, ConnectionCoordination> coordinations = new Dictionary<string, ConnectionCoordination>(StringComparer.OrdinalIgnoreCase);
        private ConnectionCoordination Coordination(string workspace)
        {
            // VaultPath validates the workspace first, so an invalid id throws here before any
            // coordination entry is created.
            string key = Path.GetFullPath(VaultPath(workspace));
            ConnectionCoordination coordination;
            // The lock makes concurrent first callers for one path receive the same coordination
            // instance.
            lock (coordinationGate)
            {
                if (!coordinations.TryGetValue(key, out coordination))
                {
                    coordination = new ConnectionCoordination();
                    coordinations.Add(key, coordination);
                }
            }
            return coordination;
        }
        private SemaphoreSlim ConnectionGate(string workspace)
        {
            return Coordination(workspace).Gate;
        }
        /// <summary>
        /// Parses the text of a metric as a whole number with invariant rules. A missing key, a
        /// negative value, or a value such as "12.5" gives null; "1200" gives 1200.
        /// </summary>
        public static long? MetricCount(Dictionary<string, object> row, string key)
        {
            long value;
            if (row == null || !long.TryParse(Text(row, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0) return null;
            return value;
        }
        private static JavaScriptSerializer Json()
        {
            // The 1 MiB limit matches the reply-size checks in Request and QrStatus.
            return new JavaScriptSerializer { MaxJsonLength = 1048576 };
        }
        /// <summary>
        /// Converts scalar JSON values with invariant culture, so a number such as 42 becomes "42".
        /// A JSON null converts to an empty string, not to null.
        /// </summary>
        private static string Text(Dictionary<string, object> d, string key)
        {
            object value;
            if (d == null || !d.TryGetValue(key, out value)) return null;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns null when the key is missing or is not a JSON object, so chained Child calls
        /// just carry the null forward.
        /// </summary>
        private static Dictionary<string, object> Child(Dictionary<string, object> d, string key)
        {
            object value;
            if (d == null || !d.TryGetValue(key, out value)) return null;
            return value as Dictionary<string, object>;
        }
        private static void Workspace(string id)
        {
            // Allows 1 to 80 letters, digits, underscores or hyphens; null is treated as empty and
            // rejected. The id ends up in the vault file name digest, the entropy and the broker
            // requests.
            if (!Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,80}$")) throw new ArgumentException("Choose a valid creator workspace.");
        }
        private static string Token(string token)
        {
            // Requires 8 to 4096 characters with no whitespace or control characters, so a token
            // cannot break the Authorization header it is placed in.
            if (token == null || token.Length < 8 || token.Length > 4096 || token.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) throw new InvalidOperationException("TikTok did not return a valid grant.");
            return token;
        }
        private static string Random()
        {
            // 48 random bytes encode to exactly 64 base64 characters with no padding, and these
            // are then mapped to the URL-safe alphabet.
            var bytes = new byte[48];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Hashes the UTF-8 text with SHA-256. The hex form is 64 lowercase characters; the other
        /// form is URL-safe base64 with its single '=' trimmed, 43 characters long.
        /// </summary>
        internal static string Digest(string value, bool hex)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return hex ? BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant() : Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>
        /// The public constructor uses the real loopback listener; the internal one lets a
        /// different listener factory be supplied.
        /// </summary>
        public TikTokConnectionClient(TikTokConnectionConfig config, string dataRoot, IAccountTransport jsonTransport, Func<string, bool> launchBrowser)
            : this(config, dataRoot, jsonTransport, launchBrowser, () => new TikTokLoopback()) { }
        internal TikTokConnectionClient(TikTokConnectionConfig config, string dataRoot, IAccountTransport jsonTransport, Func<string, bool> launchBrowser, Func<ITikTokLoopback> loopback)
        {
            Uri u;
            System.Net.IPAddress address;
            // The broker must be an absolute https origin on port 443 with root path only, no
            // query, fragment or user info, and must not be localhost or a literal IP address. An
            // origin with a path such as "/api" is rejected.
            if (config == null || !Uri.TryCreate(config.BrokerOrigin, UriKind.Absolute, out u) || u.Scheme != "https" || u.Port != 443 || u.AbsolutePath != "/" || u.Query != "" || u.Fragment != "" || u.UserInfo != "" || u.Host == "localhost" || u.Host.EndsWith(".localhost") || System.Net.IPAddress.TryParse(u.Host, out address))
                throw new ArgumentException("Configure the real HTTPS TikTok connection service, without a client secret.");
            if (jsonTransport == null || launchBrowser == null || loopback == null) throw new ArgumentException("Connection dependencies are required.");
            broker = u;
            // Normalised to a full path so vault paths and coordination keys are the same however
            // the root was written.
            root = Path.GetFullPath(dataRoot);
            transport = jsonTransport;
            launch = launchBrowser;
            callback = loopback;
        }

        private string VaultPath(string workspace)
        {
            Workspace(workspace);
            // The file name uses the URL-safe base64 digest of the workspace, which has no path
            // separators, so the vault always lands directly in the root folder.
            return Path.Combine(root, "tiktok-" + Digest(workspace, false) + ".vault");
        }
        private byte[] Entropy(string workspace)
        {
            // Binding the entropy to the workspace and broker means a vault file renamed to
            // another workspace, or read with another broker, fails to decrypt.
            return Encoding.UTF8.GetBytes("MidnightTikTok/v1/" + workspace + "/" + broker.AbsoluteUri);
        }
        private TikTokVault Load(string workspace)
        {
            var file = VaultPath(workspace);
            // A missing file means "not connected" and gives null; callers decide whether that is
            // an error.
            if (!File.Exists(file)) return null;
            try
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(workspace), DataProtectionScope.CurrentUser);
                var vault = Json().Deserialize<TikTokVault>(Encoding.UTF8.GetString(plain));
                // Checks the workspace and broker recorded inside as well, and throws inside the
                // try so every kind of failure becomes the same message below.
                if (vault == null || vault.Workspace != workspace || vault.Broker != broker.AbsoluteUri || vault.Identity == null) throw new Exception();
                return vault;
            }
            catch { throw new InvalidOperationException("The protected TikTok connection could not be read. Reconnect the intended account."); }
        }
        private int Generation(string workspace)
        {
            var coordination = Coordination(workspace);
            // Read under the persistence lock so a concurrent Disconnect's increment is seen.
            lock (coordination.Persistence) return coordination.Generation;
        }
        private void Save(string workspace, TikTokVault vault, int generation, CancellationToken ct)
        {
            // The lock is held from the generation check through the file replacement, so
            // Disconnect cannot run between them. The nested lock in Generation is the same
            // re-entrant monitor.
            lock (Coordination(workspace).Persistence)
            {
                ct.ThrowIfCancellationRequested();
                // If Disconnect ran after the caller captured its generation, the save is refused,
                // so a deleted vault is not written back.
                if (Generation(workspace) != generation) throw new InvalidOperationException("TikTok was disconnected while this request was running.");
                Directory.CreateDirectory(root);
                string file = VaultPath(workspace);
                // The temporary file sits next to the target, so the replace or move stays on one
                // volume.
                string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Called with the workspace and the account's open id before anything is written;
                // if it throws, no file changes.
                DesktopLicense.Bind(workspace, new[] { "TikTok", vault.Identity.OpenId });
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(vault)), Entropy(workspace), DataProtectionScope.CurrentUser);
                try
                {
                    // CreateNew refuses an existing file, and Flush(true) pushes the encrypted
                    // bytes to disk before the swap.
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(protectedBytes, 0, protectedBytes.Length); stream.Flush(true); }
                    if (File.Exists(file))
                    {
                        string backup = temporary + ".bak";
                        // File.Replace swaps the new file into place. The backup it makes is
                        // deleted whether or not the swap succeeds.
                        try { File.Replace(temporary, file, backup, true); }
                        finally { if (File.Exists(backup)) File.Delete(backup); }
                    }
                    else File.Move(temporary, file);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        /// <summary>
        /// These readers take neither the gate nor the lock, and Load throws on an unreadable
        /// vault. HasPublishingGrant only checks the stored flag, expiry and scope; it never
        /// refreshes.
        /// </summary>
        public TikTokAccountIdentity GetIdentity(string workspace) { var v = Load(workspace); return v == null ? null : v.Identity; }
        public TikTokPublishedSnapshot GetCachedPublished(string workspace) { var v = Load(workspace); return v == null ? null : v.Snapshot; }
        public bool HasPublishingGrant(string workspace) { var v = Load(workspace); return v != null && v.PublishingAuthorized && v.ExpiresUtc > DateTime.UtcNow && v.Scopes != null && v.Scopes.Contains("video.publish"); }
        /// <summary>
        /// Raises the generation and deletes the file under the persistence lock, without waiting
        /// for the gate, so an operation already running will find its later Save refused.
        /// </summary>
        public void Disconnect(string workspace)
        {
            lock (Coordination(workspace).Persistence)
            {
            Workspace(workspace);
            Coordination(workspace).Generation++;
            string file = VaultPath(workspace);
            if (File.Exists(file)) File.Delete(file);
            }
        }

        /// <summary>
        /// Sends a JSON request, with a bearer header when an access token is given. It accepts
        /// only a 2xx reply whose body is at most 1 MiB and parses as a JSON object. An "error"
        /// member is allowed only when it is an object whose code is "ok".
        /// </summary>
        private async Task<Dictionary<string, object>> Request(string method, Uri uri, object body, string access, CancellationToken ct)
        {
            try
            {
                var headers = new Dictionary<string, string>();
                if (access != null) headers.Add("Authorization", "Bearer " + Token(access));
                var reply = await transport.SendAsync(method, uri, headers, body == null ? null : Json().Serialize(body), ct).ConfigureAwait(false);
                var value = reply != null && reply.Body != null && reply.Body.Length <= 1048576 ? Json().DeserializeObject(reply.Body) as Dictionary<string, object> : null;
                if (reply == null || reply.StatusCode < 200 || reply.StatusCode >= 300 || value == null) throw new InvalidOperationException();
                object error;
                if (value.TryGetValue("error", out error))
                {
                    var safe = error as Dictionary<string, object>;
                    if (safe == null || Text(safe, "code") != "ok") throw new InvalidOperationException();
                }
                return value;
            }
            catch (OperationCanceledException) { throw; }
            catch { throw new InvalidOperationException("TikTok could not complete this connection request. Check setup, approval, login and permissions. Existing saved connections were preserved."); }
        }
        /// <summary>
        /// Broker calls are POSTs under /v1/tiktok/ on the configured origin and carry no
        /// Authorization header.
        /// </summary>
        private Task<Dictionary<string, object>> Broker(string operation, object body, CancellationToken ct)
        {
            return Request("POST", new Uri(broker, "/v1/tiktok/" + operation), body, null, ct);
        }
        /// <summary>
        /// Requires a whole number from 1 to the given maximum; for example 86400 passes with a
        /// maximum of 31536000, while 0 or a missing value throws.
        /// </summary>
        private static int Seconds(Dictionary<string, object> d, string key, int maximum)
        {
            int value;
            if (!int.TryParse(Text(d, key), out value) || value < 1 || value > maximum) throw new InvalidOperationException("TikTok returned an invalid grant lifetime.");
            return value;
        }
        /// <summary>
        /// "scopes" must be a JSON array holding only strings; duplicate entries are dropped.
        /// </summary>
        private static List<string> Scopes(Dictionary<string, object> d)
        {
            object value;
            if (!d.TryGetValue("scopes", out value)) throw new InvalidOperationException("TikTok did not confirm the granted scopes.");
            var array = value as object[];
            if (array == null || array.Any(v => !(v is string))) throw new InvalidOperationException("TikTok scope response is invalid.");
            return array.Cast<string>().Distinct().ToList();
        }
        /// <summary>
        /// Fetches user info with the given token and accepts it only when open_id equals the
        /// expected id and the display name is not blank; the verification time is taken from the
        /// local clock.
        /// </summary>
        private async Task<TikTokAccountIdentity> Identity(string access, string expected, CancellationToken ct)
        {
            var body = await Request("GET", new Uri("https://open.tiktokapis.com/v2/user/info/?fields=open_id,display_name,avatar_url"), null, access, ct).ConfigureAwait(false);
            var payload = Child(Child(body, "data"), "user");
            if (payload == null || Text(payload, "open_id") != expected || string.IsNullOrWhiteSpace(Text(payload, "display_name"))) throw new InvalidOperationException("TikTok did not verify the exact authorized account.");
            return new TikTokAccountIdentity { OpenId = expected, DisplayName = Text(payload, "display_name"), AvatarUrl = Text(payload, "avatar_url"), VerifiedUtc = DateTime.UtcNow };
        }
        /// <summary>
        /// Builds a vault from a grant without Identity or Snapshot, which callers fill in. The
        /// open id must match the pattern, and user.info.basic and video.list must be granted, plus
        /// video.publish when publishing.
        /// </summary>
        private TikTokVault ApplyGrant(string workspace, Dictionary<string, object> grant, bool publishing)
        {
            if (grant == null || !Regex.IsMatch(Text(grant, "openId") ?? "", "^[A-Za-z0-9_.-]{1,256}$")) throw new InvalidOperationException("TikTok account identity is missing.");
            var scopes = Scopes(grant);
            if (!scopes.Contains("user.info.basic") || !scopes.Contains("video.list") || (publishing && !scopes.Contains("video.publish"))) throw new InvalidOperationException("TikTok did not grant the requested account access.");
            // Token lifetimes are capped at 31536000 seconds for access and 63072000 seconds for
            // refresh, both counted from now.
            return new TikTokVault
            {
                PublishingAuthorized = publishing,
                Workspace = workspace,
                Broker = broker.AbsoluteUri,
                AccessToken = Token(Text(grant, "accessToken")),
                RefreshToken = Token(Text(grant, "refreshToken")),
                ExpiresUtc = DateTime.UtcNow.AddSeconds(Seconds(grant, "expiresIn", 31536000)),
                RefreshExpiresUtc = DateTime.UtcNow.AddSeconds(Seconds(grant, "refreshExpiresIn", 63072000)),
                Scopes = scopes
            };
        }
        /// <summary>
        /// Accepts only TikTok's HTTPS authorize endpoint. Its query must echo the broker state,
        /// the loopback redirect, the given code challenge with method S256, response type "code",
        /// a well-formed client key, and the exact scope list in this order.
        /// </summary>
        private void Authorization(string url, string state, string redirect, string pkce, bool publishing)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || u.Host != "www.tiktok.com" || u.Port != 443 || u.AbsolutePath != "/v2/auth/authorize/" || u.UserInfo != "" || u.Fragment != "") throw new InvalidOperationException("The connection service returned an unexpected sign-in address.");
            var q = TikTokLoopback.ParseQuery(u.Query);
            string value;
            if (!q.TryGetValue("state", out value) || value != state || !q.TryGetValue("redirect_uri", out value) || value != redirect || !q.TryGetValue("code_challenge", out value) || value != pkce || !q.TryGetValue("code_challenge_method", out value) || value != "S256" || !q.TryGetValue("response_type", out value) || value != "code" || !q.TryGetValue("client_key", out value) || !Regex.IsMatch(value, "^[A-Za-z0-9_-]{5,128}$") || !q.TryGetValue("scope", out value) || value != (publishing ? "user.info.basic,video.list,video.publish" : "user.info.basic,video.list")) throw new InvalidOperationException("The connection service returned mismatched sign-in parameters.");
        }
        public async Task<TikTokAccountIdentity> ConnectAsync(string workspace, bool publishing, CancellationToken ct)
        {
            Workspace(workspace);
            // The gate is held for the whole sign-in, including up to five minutes of waiting in
            // the browser, so other gated operations on this workspace wait.
            await ConnectionGate(workspace).WaitAsync(ct).ConfigureAwait(false);
            try
            {
            // Captured before sign-in so a Disconnect during the flow makes the final Save fail.
            int generation = Generation(workspace);
            // An unreadable vault makes Load throw here, so the connection stops before any
            // sign-in starts.
            var old = Load(workspace);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) using (var loop = callback())
            {
                // Limits the whole browser flow to five minutes as well as to the caller's token.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                TikTokLoopback.ValidateRedirect(loop.RedirectUri);
                // The verifier and state are each 64 random characters. The broker receives the
                // base64 digest of the verifier as codeChallenge and the hex digest of the state
                // as its state, and that same hex digest must come back as code_challenge in the
                // authorization URL.
                string verifier = Random(), state = Random(), pkce = Digest(state, true), purpose = publishing ? "publish" : "read";
                var start = await Broker("start", new { codeChallenge = Digest(verifier, false), state = pkce, redirectUri = loop.RedirectUri, purpose }, timeout.Token).ConfigureAwait(false);
                string handoff = Text(start, "handoffId"), brokerState = Text(start, "state");
                // The handoff id and broker state must each be 43 URL-safe characters, and the
                // broker must echo the requested purpose.
                if (!Regex.IsMatch(handoff ?? "", "^[A-Za-z0-9_-]{43}$") || !Regex.IsMatch(brokerState ?? "", "^[A-Za-z0-9_-]{43}$") || Text(start, "purpose") != purpose) throw new InvalidOperationException("The TikTok connection handoff was not valid.");
                // Only validated here: the handoff lifetime must be from 1 to 600 seconds, and the
                // value itself is not used.
                Seconds(start, "expiresInSeconds", 600);
                string url = Text(start, "authorizationUrl");
                // The URL is checked before it is launched, so the browser never opens an address
                // that does not match this handoff.
                Authorization(url, brokerState, loop.RedirectUri, pkce, publishing);
                if (!launch(url)) throw new InvalidOperationException("The normal sign-in browser could not open.");
                // The loopback waits for a redirect that carries the broker's state.
                string code = await loop.ReceiveCodeAsync(brokerState, timeout.Token).ConfigureAwait(false);
                // Sends the raw state as clientNonce, whose hex digest was sent at start, together
                // with the verifier, so the broker can match both to this handoff.
                var completed = await Broker("complete", new { handoffId = handoff, codeVerifier = verifier, code, state = brokerState, clientNonce = state, redirectUri = loop.RedirectUri }, timeout.Token).ConfigureAwait(false);
                if (Text(completed, "purpose") != purpose) throw new InvalidOperationException("TikTok authorization purpose changed.");
                var vault = ApplyGrant(workspace, Child(completed, "grant"), publishing);
                vault.Identity = await Identity(vault.AccessToken, Text(Child(completed, "grant"), "openId"), timeout.Token).ConfigureAwait(false);
                // A publishing sign-in must return the account already stored, if any; a read-only
                // sign-in may replace it. The vault saved here carries no snapshot.
                if (publishing && old != null && old.Identity.OpenId != vault.Identity.OpenId) throw new InvalidOperationException("Publishing authorization returned a different TikTok account. The previous connection was preserved.");
                Save(workspace, vault, generation, timeout.Token);
                return vault.Identity;
            }
            }
            finally { ConnectionGate(workspace).Release(); }
        }
        /// <summary>
        /// Caller must hold the gate. A token that expires within two minutes is refreshed; for
        /// example, one expiring at 10:01 is refreshed at 10:00. An expired refresh token means
        /// reconnecting is required.
        /// </summary>
        private async Task<TikTokVault> Fresh(string workspace, int generation, CancellationToken ct)
        {
            var vault = Load(workspace);
            if (vault == null) throw new InvalidOperationException("Connect TikTok first.");
            if (vault.ExpiresUtc <= DateTime.UtcNow.AddMinutes(2))
            {
                if (vault.RefreshExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("TikTok authorization expired. Reconnect the intended account.");
                var body = await Broker("refresh", new { refreshToken = vault.RefreshToken, openId = vault.Identity.OpenId }, ct).ConfigureAwait(false);
                var grant = Child(body, "grant");
                // The refreshed vault keeps the earlier publishing flag, so a publishing vault
                // still requires video.publish in the new grant.
                var refreshed = ApplyGrant(workspace, grant, vault.PublishingAuthorized);
                if (Text(grant, "openId") != vault.Identity.OpenId) throw new InvalidOperationException("TikTok refreshed a different account.");
                refreshed.Identity = await Identity(refreshed.AccessToken, vault.Identity.OpenId, ct).ConfigureAwait(false);
                // The cached snapshot is carried over so a refresh does not drop it.
                refreshed.Snapshot = vault.Snapshot;
                Save(workspace, refreshed, generation, ct);
                vault = refreshed;
            }
            return vault;
        }
        public Task<TikTokPublishedSnapshot> ReadPublishedAsync(string workspace, CancellationToken ct) { return ReadPublishedAsync(workspace, ct, true); }
        /// <summary>
        /// The gate is held only while the token is refreshed, released during the video listing,
        /// and taken again to check and store the result.
        /// </summary>
        internal async Task<TikTokPublishedSnapshot> ReadPublishedAsync(string workspace, CancellationToken ct, bool cache)
        {
            Workspace(workspace);
            await ConnectionGate(workspace).WaitAsync(ct).ConfigureAwait(false);
            int generation;
            TikTokVault vault;
            try
            {
            generation = Generation(workspace);
            vault = await Fresh(workspace, generation, ct).ConfigureAwait(false);
            }
            finally { ConnectionGate(workspace).Release(); }
            // Verifies the account again with the current token; the result becomes the snapshot's
            // identity.
            var verified = await Identity(vault.AccessToken, vault.Identity.OpenId, ct).ConfigureAwait(false);
            if (!vault.Scopes.Contains("video.list")) throw new InvalidOperationException("Authorize TikTok published-video reading first.");
            // cursors holds the video ids seen so far and seenCursors holds page cursors, so a
            // repeated video or a repeated cursor stops the read.
            var items = new List<TikTokPublishedVideo>(); var cursors = new HashSet<string>(); var seenCursors = new HashSet<long>();
            long cursor = 0;
            bool complete = false;
            // At most 25 pages of 20 videos, 500 in all, are read. If TikTok still reports more
            // after that, the snapshot is marked incomplete.
            for (int page = 0; page < 25; page++)
            {
                var body = await Request("POST", new Uri("https://open.tiktokapis.com/v2/video/list/?fields=id,title,video_description,cover_image_url,create_time,share_url,view_count,like_count,comment_count,share_count"), new { max_count = 20, cursor = cursor }, vault.AccessToken, ct).ConfigureAwait(false);
                var data = Child(body, "data"); object rows;
                if (data == null || !data.TryGetValue("videos", out rows) || !(rows is object[])) throw new InvalidOperationException("TikTok returned an incomplete public-video page.");
                foreach (var raw in (object[])rows)
                {
                    var row = raw as Dictionary<string, object>; string id = Text(row, "id");
                    // Ids must be 1 to 40 digits, and a duplicate anywhere in the read fails the
                    // whole read.
                    if (!Regex.IsMatch(id ?? "", "^[0-9]{1,40}$") || !cursors.Add(id)) throw new InvalidOperationException("TikTok returned invalid or duplicate video identities.");
                    DateTime? published = null; long created;
                    // create_time is Unix seconds. The upper bound is the start of year 10000,
                    // which keeps AddSeconds within DateTime's range; a missing or out-of-range
                    // time leaves the date null.
                    if (long.TryParse(Text(row, "create_time"), out created) && created > 0 && created < 253402300800L) published = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(created);
                    items.Add(new TikTokPublishedVideo { Id = id, Publicity = "Public", Title = Text(row, "title"), Description = Text(row, "video_description"), CoverUrl = Text(row, "cover_image_url"), ShareUrl = Text(row, "share_url"), PublishedUtc = published, Views = MetricCount(row, "view_count"), Likes = MetricCount(row, "like_count"), Comments = MetricCount(row, "comment_count"), Shares = MetricCount(row, "share_count") });
                }
                object more;
                // has_more must be a real JSON boolean; its absence is treated as an error, not as
                // the end.
                if (!data.TryGetValue("has_more", out more) || !(more is bool)) throw new InvalidOperationException("TikTok omitted pagination completeness.");
                if (!(bool)more) { complete = true; break; }
                // The next cursor must be a non-negative number not seen before, which stops a
                // loop over the same page.
                if (!long.TryParse(Text(data, "cursor"), out cursor) || cursor < 0 || !seenCursors.Add(cursor)) throw new InvalidOperationException("TikTok pagination repeated or became invalid.");
            }
            var snapshot = new TikTokPublishedSnapshot { Identity = verified, Videos = items, Complete = complete, ObservedUtc = DateTime.UtcNow };
            await ConnectionGate(workspace).WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var latest = Load(workspace);
                // The result is kept only if the same account is still connected and no Disconnect
                // happened since the generation was captured.
                if (latest == null || latest.Identity.OpenId != verified.OpenId || Generation(workspace) != generation) throw new InvalidOperationException("The TikTok account changed during this read.");
                // When cache is false the snapshot is returned without being saved.
                if (cache) { latest.Identity = verified; latest.Snapshot = snapshot; Save(workspace, latest, generation, ct); }
                return snapshot;
            }
            finally { ConnectionGate(workspace).Release(); }
        }
        /// <summary>
        /// The whole check runs under the gate. It refreshes if needed, requires the publishing
        /// flag and scope, re-verifies the account, and checks the generation again before handing
        /// out the access token.
        /// </summary>
        public async Task<TikTokPublishingGrant> GetPublishingGrantAsync(string workspace, CancellationToken ct)
        {
            Workspace(workspace);
            await ConnectionGate(workspace).WaitAsync(ct).ConfigureAwait(false);
            try
            {
            int generation = Generation(workspace);
            var vault = await Fresh(workspace, generation, ct).ConfigureAwait(false);
            if (!vault.PublishingAuthorized || vault.Scopes == null || !vault.Scopes.Contains("video.publish")) throw new InvalidOperationException("Authorize TikTok posting for this workspace first.");
            var identity = await Identity(vault.AccessToken, vault.Identity.OpenId, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (Generation(workspace) != generation) throw new InvalidOperationException("TikTok was disconnected during verification.");
            return new TikTokPublishingGrant(workspace, identity.OpenId, vault.AccessToken, vault.ExpiresUtc, identity.VerifiedUtc);
            }
            finally { ConnectionGate(workspace).Release(); }
        }
        public Task<TikTokAccountIdentity> ConnectQrAsync(string workspace, bool publishing, Action<string> showQrUrl, CancellationToken cancellation)
        {
            return ConnectQrAsync(workspace, publishing, showQrUrl, null, cancellation);
        }
        public Task<TikTokAccountIdentity> ConnectQrAsync(string workspace, bool publishing, Action<string> showQrUrl, Action<string> statusChanged, CancellationToken cancellation)
        {
            // Task.Delay is the real wait between status polls; the core method takes the delay as
            // a parameter.
            return ConnectQrCoreAsync(workspace, publishing, showQrUrl, statusChanged, cancellation, Task.Delay);
        }
        internal static bool ValidQrScanUrl(string value)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) || !Uri.TryCreate(value, UriKind.Absolute, out uri)
                || uri.Scheme != "aweme" || uri.Host != "authorize" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0
                || uri.AbsolutePath.Trim('/').Length != 0) return false;
            try
            {
                var parameters = TikTokLoopback.ParseQuery(uri.Query);
                string clientKey, clientTicket;
                return parameters.TryGetValue("client_key", out clientKey) && Regex.IsMatch(clientKey, "\\A[a-zA-Z0-9_-]{5,128}\\z")
                    && parameters.TryGetValue("client_ticket", out clientTicket) && Regex.IsMatch(clientTicket, "\\A[a-zA-Z0-9_-]{43}\\z");
            }
            catch (InvalidOperationException) { return false; }
            catch (UriFormatException) { return false; }
        }
        /// <summary>
        /// Polls the broker's QR status endpoint without an Authorization header. A 410 means the
        /// code expired. Anything but a 200 with a JSON object under 1 MiB and no "error" member is
        /// rejected.
        /// </summary>
        private async Task<Dictionary<string, object>> QrStatus(object request, CancellationToken cancellation)
        {
            AccountHttpReply reply;
            try
            {
                reply = await transport.SendAsync("POST", new Uri(broker, "/v1/tiktok/qr/status"),
                    new Dictionary<string, string>(), Json().Serialize(request), cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { throw new InvalidOperationException("MM could not check this TikTok QR code. Check the connection and try again."); }
            if (reply != null && reply.StatusCode == 410) throw new InvalidOperationException("This TikTok QR code has expired. Get a new code.");
            if (reply == null || reply.StatusCode != 200 || string.IsNullOrEmpty(reply.Body) || reply.Body.Length > 1048576)
                throw new InvalidOperationException("TikTok could not confirm this QR request. Check the connection and try again.");
            Dictionary<string, object> value = null;
            // Parse failures leave value null, which the check below reports as an invalid
            // response.
            try { value = Json().DeserializeObject(reply.Body) as Dictionary<string, object>; }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            if (value == null || value.ContainsKey("error")) throw new InvalidOperationException("TikTok returned an invalid QR response.");
            return value;
        }
        /// <summary>
        /// Holds the workspace gate for the whole QR flow. It starts a handoff, shows the scan
        /// address, polls every three seconds until the broker reports an end state, then validates
        /// and saves the grant. On any failure after the handoff started it asks the broker to
        /// cancel the handoff.
        /// </summary>
        internal async Task<TikTokAccountIdentity> ConnectQrCoreAsync(string workspace, bool publishing, Action<string> showQrUrl, Action<string> statusChanged, CancellationToken cancellation, Func<TimeSpan, CancellationToken, Task> delay)
        {
            Workspace(workspace);
            if (showQrUrl == null) throw new ArgumentNullException("showQrUrl");
            SemaphoreSlim gate = ConnectionGate(workspace);
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                int generation = Generation(workspace);
                var old = Load(workspace);
                string purpose = publishing ? "publish" : "read";
                // The base64 digest of clientNonce is sent at start and the raw nonce with every
                // status and cancel call, so the broker can tie them to this client.
                string clientNonce = Random(), handoff = null;
                Exception failure = null;
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // A ten-minute ceiling; the broker's lifetime then replaces it.
                    linked.CancelAfter(TimeSpan.FromMinutes(10));
                    CancellationToken token = linked.Token;
                    try
                    {
                        var start = await Broker("qr/start", new { workspace, codeChallenge = Digest(clientNonce, false), purpose }, token).ConfigureAwait(false);
                        string startedHandoff = Text(start, "handoffId");
                        if (!Regex.IsMatch(startedHandoff ?? "", "\\A[A-Za-z0-9_-]{43}\\z")) throw new InvalidOperationException("TikTok returned an invalid QR handoff.");
                        // handoff is set only after validation, so a cancel is sent only for a
                        // well-formed handoff id.
                        handoff = startedHandoff;
                        string scanUrl = Text(start, "scanUrl");
                        if (Text(start, "purpose") != purpose || !ValidQrScanUrl(scanUrl)) throw new InvalidOperationException("TikTok returned an invalid QR code.");
                        // CancelAfter reschedules the existing timer, so with expiresInSeconds 300
                        // the token now cancels 300 seconds after this line instead of after ten
                        // minutes.
                        linked.CancelAfter(TimeSpan.FromSeconds(Seconds(start, "expiresInSeconds", 600)));
                        token.ThrowIfCancellationRequested();
                        showQrUrl(scanUrl);
                        // "new" is reported once at the start; afterwards only the move to
                        // "scanned" is reported.
                        string observedStatus = "new";
                        if (statusChanged != null) statusChanged(observedStatus);
                        while (true)
                        {
                            await delay(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
                            token.ThrowIfCancellationRequested();
                            // A Disconnect during polling ends the flow before the next status
                            // request.
                            if (Generation(workspace) != generation) throw new InvalidOperationException("This workspace’s TikTok connection changed. Start again.");
                            var status = await QrStatus(new { workspace, handoffId = handoff, clientNonce }, token).ConfigureAwait(false);
                            string state = Text(status, "status");
                            if (state == "new" || state == "scanned")
                            {
                                if (state != observedStatus && state == "scanned")
                                {
                                    observedStatus = state;
                                    if (statusChanged != null) statusChanged(observedStatus);
                                }
                                continue;
                            }
                            if (state == "expired") throw new InvalidOperationException("This TikTok QR code has expired. Get a new code.");
                            if (state == "denied" || state == "cancelled") throw new InvalidOperationException("TikTok sign-in was declined.");
                            // Any status besides the ones handled above, or a changed purpose, is
                            // treated as a failed confirmation.
                            if (state != "confirmed" || Text(status, "purpose") != purpose) throw new InvalidOperationException("TikTok did not confirm the requested QR permission.");
                            var grant = Child(status, "grant");
                            var vault = ApplyGrant(workspace, grant, publishing);
                            vault.Identity = await Identity(vault.AccessToken, Text(grant, "openId"), token).ConfigureAwait(false);
                            // A reconnect must use the stored account and keeps its snapshot. A
                            // read-only reconnect of a publishing workspace stays publishing only
                            // when the grant still includes video.publish; otherwise it fails.
                            if (old != null)
                            {
                                if (old.Identity.OpenId != vault.Identity.OpenId) throw new InvalidOperationException("Scan with the TikTok account already connected to this workspace.");
                                vault.Snapshot = old.Snapshot;
                                if (old.PublishingAuthorized && !publishing)
                                {
                                    if (!vault.Scopes.Contains("video.publish")) throw new InvalidOperationException("Reconnect with posting permission to keep this workspace’s publishing access.");
                                    vault.PublishingAuthorized = true;
                                }
                            }
                            Save(workspace, vault, generation, token);
                            return vault.Identity;
                        }
                    }
                    catch (OperationCanceledException nativeCancellation)
                    {
                        // Cancellation from the caller is rethrown as it is. If the linked token
                        // was not cancelled, the cancellation came from elsewhere and is reported
                        // as a timeout. Otherwise the ten-minute ceiling or the broker's lifetime
                        // ran out, which is reported as an expired code.
                        failure = cancellation.IsCancellationRequested ? nativeCancellation
                            : (!token.IsCancellationRequested
                            ? new InvalidOperationException("The TikTok QR connection timed out. Get a new code.")
                            : new InvalidOperationException("This TikTok QR code has expired. Get a new code."));
                    }
                    catch (Exception error) { failure = error; }
                    if (handoff != null)
                    {
                        // The cancel call gets its own three-second token because the linked token
                        // may already be cancelled; its errors are ignored so the original failure
                        // is what surfaces.
                        using (var aux = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                        {
                            try { await Broker("qr/cancel", new { workspace, handoffId = handoff, clientNonce }, aux.Token).ConfigureAwait(false); }
                            catch (Exception) { }
                        }
                    }
                }
                // Rethrows the stored failure with its original stack trace. The throw after it is
                // never reached and only lets the method end without returning a value.
                ExceptionDispatchInfo.Capture(failure).Throw();
                throw new InvalidOperationException();
            }
            finally { gate.Release(); }
        }
    }
    /// <summary>
    /// BrokerOrigin must pass the constructor's checks: an HTTPS root origin on port 443 with a
    /// host name.
    /// </summary>
    public sealed class TikTokConnectionConfig { public string BrokerOrigin { get; set; } }
    public sealed class TikTokAccountIdentity { public string OpenId { get; set; } public string DisplayName { get; set; } public string AvatarUrl { get; set; } public DateTime VerifiedUtc { get; set; } }
    /// <summary>
    /// One video of the creator's public list. Publicity is "Public" for every video the public
    /// video list returns.
    /// </summary>
    public sealed class TikTokPublishedVideo { public string Id { get; set; } public string Publicity { get; set; } public string Title { get; set; } public string Description { get; set; } public string CoverUrl { get; set; } public string ShareUrl { get; set; } public DateTime? PublishedUtc { get; set; } public long? Views { get; set; } public long? Likes { get; set; } public long? Comments { get; set; } public long? Shares { get; set; } }
    /// <summary>
    /// Limitation is fixed text describing what the listing covers.
    /// </summary>
    public sealed class TikTokPublishedSnapshot { public TikTokAccountIdentity Identity { get; set; } public List<TikTokPublishedVideo> Videos { get; set; } public bool Complete { get; set; } public DateTime ObservedUtc { get; set; } public string Limitation { get { return "Public published videos only. TikTok's native scheduled/private queue is not exposed by this API."; } } }

    /// <summary>
    /// Serialised to JSON and encrypted for the current user. Load requires Workspace and Broker to
    /// match and Identity to be present.
    /// </summary>
    internal sealed class TikTokVault { public bool PublishingAuthorized { get; set; } public string Workspace { get; set; } public string Broker { get; set; } public string AccessToken { get; set; } public string RefreshToken { get; set; } public DateTime ExpiresUtc { get; set; } public DateTime RefreshExpiresUtc { get; set; } public List<string> Scopes { get; set; } public TikTokAccountIdentity Identity { get; set; } public TikTokPublishedSnapshot Snapshot { get; set; } }
}
