using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>The permissions Meta reports as granted for a user token, read fresh.</summary>
    public sealed class MetaCapabilitySnapshot
    {
        public HashSet<string> Permissions { get; private set; }
        public DateTime ObservedUtc { get; private set; }
        internal MetaCapabilitySnapshot(IEnumerable<string> permissions, DateTime observedUtc) { Permissions = new HashSet<string>(permissions); ObservedUtc = observedUtc; }
    }

    /// <summary>Reads what a Meta grant can do through the Graph API.</summary>
    public sealed class MetaCapability
    {
        readonly IAccountTransport transport;
        readonly string version;
        CancellationToken cancellation;
        public MetaCapability(IAccountTransport transport, string version) { this.transport = transport; this.version = version; }

        public async Task<MetaCapabilitySnapshot> ReadAsync(Func<MetaCapability, Task<MetaCapabilitySnapshot>> read, CancellationToken cancel)
        {
            cancellation = cancel;
            MetaCapabilitySnapshot snapshot = await read(this).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            return snapshot;
        }

        /// <summary>Only rows with status "granted" count; any failed or unreadable reply throws.</summary>
        public static async Task<MetaCapabilitySnapshot> ReadPermissions(MetaUserGrant grant, MetaCapability capability)
        {
            AccountHttpReply reply = await capability.transport.SendAsync("GET", new Uri("https://graph.facebook.com/" + capability.version + "/me/permissions?limit=100"), new Dictionary<string, string> { { "Authorization", "Bearer " + grant.Token } }, null, capability.cancellation).ConfigureAwait(false);
            Dictionary<string, object> body = reply == null || reply.StatusCode != 200 || reply.Body == null || reply.Body.Length > 65536 ? null : MetaServiceJson.Dictionary(reply.Body);
            object data;
            if (body == null || body.ContainsKey("error") || !body.TryGetValue("data", out data) || !(data is IEnumerable) || data is string) throw new InvalidOperationException("Meta could not verify the granted permissions. Reconnect the account.");
            List<string> granted = ((IEnumerable)data).OfType<Dictionary<string, object>>().Where(row => MetaServiceJson.String(row, "status") == "granted").Select(row => MetaServiceJson.String(row, "permission")).Where(p => p.Length > 0).ToList();
            return new MetaCapabilitySnapshot(granted, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// The exact subject of a request to the Meta service: the Page, the post and its state, and
    /// the time it was reviewed. Its digest binds related requests to the same subject.
    /// </summary>
    public sealed class VaultScope
    {
        public string Kind { get; internal set; }
        public string PageId { get; internal set; }
        public string PostId { get; internal set; }
        public string PostUrl { get; internal set; }
        public string State { get; internal set; }
        public string IdempotencyKey { get; internal set; }
        public DateTime ReviewedUtc { get; internal set; }
        public string Sha256()
        {
            string canonical = string.Join("\n", new[] { Kind, PageId, PostId, PostUrl, State, IdempotencyKey, ReviewedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) }.Select(v => v ?? ""));
            return UnifiedScheduleCorrection.Hash(canonical);
        }
    }

    public enum MetaServiceRequestState { Pending, Succeeded, Failed }

    /// <summary>One answer of the Meta service.</summary>
    public sealed class MetaServiceSnapshot
    {
        public MetaServiceRequestState State { get; set; }
        public string Body { get; set; }
        public string Error { get; set; }
        public MetaServiceSnapshot() { Body = ""; Error = ""; }
    }

    /// <summary>A transport that can also send requests to the Meta service on the user's behalf.</summary>
    public interface MetaPublisher
    {
        Task<MetaServiceSnapshot> RequestMetaAsync(string operation, string workspace, VaultScope scope, string body, Dictionary<string, string> fields, CancellationToken cancellation, int attempt);
    }

    /// <summary>Bounded reading of the Meta service's JSON answers.</summary>
    public static class MetaServiceJson
    {
        /// <summary>Null or text over 65536 characters is refused.</summary>
        public static string Text(string body)
        {
            if (body == null || body.Length > 65536) throw new InvalidOperationException("The Meta service returned an unreadable answer.");
            return body;
        }
        public static Dictionary<string, object> Dictionary(string json)
        {
            try { return new JavaScriptSerializer { MaxJsonLength = 4194304 }.DeserializeObject(json ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
        /// <summary>A missing value or a non-text one gives "".</summary>
        public static string String(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && (value is string || value is int || value is long) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }
    }

    public static partial class MetaConnectionSettings
    {
        /// <summary>The outcome of a published Facebook post on the connected Page.</summary>
        internal static VaultScope FacebookPublishOutcomeScope(MetaCapabilitySnapshot capability, MetaReadIdentity identity, MetaPublishingAttempt attempt, DateTime utc)
        {
            return new VaultScope { Kind = "FacebookPublishOutcome", PageId = identity.PageId, PostId = attempt.FacebookPostIdem, PostUrl = attempt.LatestBound, State = attempt.BatchState, IdempotencyKey = attempt.Idem, ReviewedUtc = utc };
        }
        /// <summary>A draft Facebook post on the connected Page.</summary>
        internal static VaultScope FacebookDraftScope(MetaCapabilitySnapshot capability, MetaReadIdentity identity, MetaPublishingAttempt attempt, DateTime utc)
        {
            return new VaultScope { Kind = "FacebookDraft", PageId = identity.PageId, PostId = attempt.DraftPost, State = attempt.BatchState, IdempotencyKey = attempt.Idem, ReviewedUtc = utc };
        }
        /// <summary>Digest of the connected Page and linked account with the permissions Meta reported.</summary>
        internal static string ProviderGenerationDigest(MetaCapabilitySnapshot capability, MetaReadIdentity identity)
        {
            string text = (identity.PageId ?? "") + "|" + (identity.InstagramId ?? "") + "|" + string.Join(",", capability.Permissions.OrderBy(p => p, StringComparer.Ordinal));
            return UnifiedScheduleCorrection.Hash(text);
        }
    }
}
