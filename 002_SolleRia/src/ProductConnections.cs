/*
 * Deletes a Facebook Page post only after re-reading it and checking that it still belongs to the
 * expected Page and has the expected publishing state. It also loads and checks the bundled
 * connection settings, and defines plain holders for planned release destinations. DeleteAsync
 * first uses ExactPostId and ObjectBody to check the GET reply, then sends DELETE and checks that
 * reply the same way. ProductConnections.Bundled reads an embedded JSON resource once and passes
 * it to Parse. Parse rejects unknown keys at the top level and in each section before it validates
 * the section's values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    static class FacebookOwnedDeletion
    {
        /// <summary>
        /// The page must be 1 to 40 digits, which also makes it safe to put into the pattern on the
        /// last line. With page "12": id "34" becomes "12_34", id "12_34" is returned unchanged,
        /// and id "99_34" gives null.
        /// </summary>
        internal static string ExactPostId(string page, string id)
        {
            if (!Regex.IsMatch((page ?? ""), @"\A[0-9]{1,40}\z")) return null;
            if (Regex.IsMatch((id ?? ""), @"\A[0-9]{1,40}\z")) return page + "_" + id;
            return Regex.IsMatch((id ?? ""), @"\A" + page + @"_[0-9]{1,40}\z") ? id : null;
        }

        /// <summary>
        /// Replies longer than 65536 characters, malformed JSON, and JSON whose top level is not an
        /// object all give null, so callers treat them as unverified.
        /// </summary>
        static Dictionary<string, object> ObjectBody(AccountHttpReply reply)
        {
            if (reply == null || reply.Body == null || reply.Body.Length > 65536) return null;
            try { return new JavaScriptSerializer().DeserializeObject(reply.Body) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Every failure throws InvalidOperationException. The optional dispatch wraps the DELETE
        /// call, and declined runs only when Facebook refuses the deletion.
        /// </summary>
        internal static async Task DeleteAsync(IAccountTransport transport, string version, MetaPageGrant grant,
            string page, string post, bool published, DateTime expectedUtc, CancellationToken cancel,
            Func<Func<Task<AccountHttpReply>>, Task<AccountHttpReply>> dispatch = null, Action declined = null)
        {
            // The post must already be in "page_id" form, because ExactPostId returns that form. A
            // bare numeric id therefore fails here. The version must look like "v19.0".
            if (grant == null || grant.PageId != page || !grant.HasContentCreationAccess || post == null ||
                FacebookOwnedDeletion.ExactPostId(page, post) != post || !Regex.IsMatch(version ?? "", @"\Av[1-9][0-9]?\.0\z"))
                throw new InvalidOperationException("The selected Facebook Page or post changed. Refresh its calendar.");
            var url = "https://graph.facebook.com/" + version + "/" + post;
            var auth = new Dictionary<string, string> { { "Authorization", "Bearer " + grant.Token } };
            var read = await transport.SendAsync("GET", new Uri(url + "?fields=id,from,is_published,scheduled_publish_time"),
                auth, null, cancel).ConfigureAwait(false);
            var body = FacebookOwnedDeletion.ObjectBody(read);
            object value; object fromValue; object returnedPublished;
            var from = body != null && body.TryGetValue("from", out fromValue) ? fromValue as Dictionary<string, object> : null;
            // The returned id, the id of the from object and is_published must all equal the
            // expected values. Any one mismatch stops the process before the DELETE.
            if (body == null || read.StatusCode != 200 || body.ContainsKey("error") ||
                !body.TryGetValue("id", out value) || !Equals(value, post) ||
                from == null || !from.TryGetValue("id", out value) || !Equals(value, page) ||
                !body.TryGetValue("is_published", out returnedPublished) || !Equals(returnedPublished, published))
                throw new InvalidOperationException("Facebook could not verify this exact post, its Page and its posting status. Refresh the calendar.");
            if (!published)
            {
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                object scheduled; long expectedSeconds;
                // The schedule is compared in whole seconds since the Unix epoch, and the
                // sub-second part of expectedUtc is dropped. For example, 00:01:00.5 UTC on
                // 1970-01-01 gives 60. A local or unspecified Kind is rejected.
                if (expectedUtc.Kind != DateTimeKind.Utc || !body.TryGetValue("scheduled_publish_time", out scheduled) ||
                    !long.TryParse(Convert.ToString(scheduled, System.Globalization.CultureInfo.InvariantCulture), out expectedSeconds) ||
                    expectedSeconds != (expectedUtc.Ticks - epoch.Ticks) / TimeSpan.TicksPerSecond)
                    throw new InvalidOperationException("The Facebook schedule changed. Refresh and review its current time.");
            }
            // This is the last cancellation check before the destructive request. The request
            // itself still receives the token.
            cancel.ThrowIfCancellationRequested();
            Func<Task<AccountHttpReply>> send = () =>
                transport.SendAsync("DELETE", new Uri(url), auth, null, cancel);
            AccountHttpReply reply;
            // Any exception, including cancellation, becomes one message, because whether the post
            // was deleted is unknown at this point.
            try { reply = await (dispatch == null ? send() : dispatch(send)).ConfigureAwait(false); }
            catch (Exception) { throw new InvalidOperationException("Facebook did not return a deletion result. Refresh the Page to check its status."); }
            var replyBody = FacebookOwnedDeletion.ObjectBody(reply);
            // These status codes are treated as a refusal. declined runs before the throw, so the
            // caller can react.
            if (reply != null && (reply.StatusCode == 400 || reply.StatusCode == 401 ||
                reply.StatusCode == 403 || reply.StatusCode == 429))
            { if (declined != null) declined(); throw new InvalidOperationException("Facebook declined deletion. Check this Page’s post management permissions and the app’s Facebook access."); }
            // Deletion counts as confirmed only for status 200 with an object body that has no
            // error key and has success equal to boolean true.
            if (reply == null || reply.StatusCode != 200 || replyBody == null ||
                replyBody.ContainsKey("error") || !replyBody.TryGetValue("success", out value) ||
                !Equals(value, true))
                throw new InvalidOperationException("Facebook did not confirm deletion. Refresh the Page to check its status.");
        }
    }

    public sealed class ProductConnections
    {
        /// <summary>
        /// Lazy runs Load only on the first read of Bundled.
        /// </summary>
        static readonly Lazy<ProductConnections> bundled = new Lazy<ProductConnections>(Load);
        public static ProductConnections Bundled { get { return bundled.Value; } }

        public GoogleOAuthConfig YouTubeDesktop { get; set; }
        public MetaBrokerConfig Meta { get; set; }
        public string TikTokOrigin { get; set; }

        static ProductConnections Load()
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Midnight.ProductConnections.json"))
            {
                // If the resource is missing, every section is null and no validation runs.
                if (stream == null) return new ProductConnections();
                using (var reader = new StreamReader(stream)) return Parse(reader.ReadToEnd());
            }
        }

        public static ProductConnections Parse(string json)
        {
            // MaxJsonLength limits the input to 16384 characters. Longer input makes the
            // serializer throw.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16384 };
            var raw = serializer.DeserializeObject(json) as Dictionary<string, object>;
            // The JSON is parsed twice. This first untyped pass only checks the top-level keys.
            // Any key other than the three sections is rejected.
            if (raw == null || raw.Keys.Any(k => k != "YouTubeDesktop" && k != "Meta" && k != "TikTokOrigin"))
                throw new InvalidOperationException("Invalid Midnight connection configuration.");
            var parsed = serializer.Deserialize<ProductConnections>(json);
            // A section is validated only when it is present. Absent sections stay null.
            if (parsed.YouTubeDesktop != null)
            {
                // The section exists in raw because the typed pass produced it. Extra nested keys
                // are rejected, and missing keys are left to the checks below.
                CheckFields(raw["YouTubeDesktop"], "ClientId", "ClientSecret");
                var google = parsed.YouTubeDesktop;
                if (string.IsNullOrWhiteSpace(google.ClientId) ||
                    !google.ClientId.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(google.ClientSecret))
                    throw new InvalidOperationException("Invalid Midnight Google Desktop client.");
            }
            if (parsed.Meta != null)
            {
                CheckFields(raw["Meta"], "BaseUrl", "AppId", "GraphVersion");
                MetaConnectionClient.ValidateConfiguration(parsed.Meta);
            }
            if (parsed.TikTokOrigin != null)
            {
                var validation = new TikTokConnectionConfig { BrokerOrigin = parsed.TikTokOrigin };
                // The client is built only so that its constructor checks the origin. The instance
                // is then discarded.
                new TikTokConnectionClient(validation, Path.GetTempPath(), new MetaBrokerHttpTransport(), path => false);
            }
            return parsed;
        }

        static void CheckFields(object value, params string[] allowed)
        {
            var fields = value as Dictionary<string, object>;
            // Allowed keys may be missing. Only a value that is not an object, or a key outside
            // the list, causes the throw.
            if (fields == null || fields.Keys.Any(k => !allowed.Contains(k)))
                throw new InvalidOperationException("Only app connection parameters can be bundled.");
        }
    }

    internal sealed class CommandPlannedRelease
    {
        public Video Source;
        public DateTime? TargetUtc;
        public DateTime? OriginalUtc;
        /// <summary>
        /// This list starts empty rather than null, so MissingPlatforms can always enumerate it.
        /// </summary>
        public List<CommandPlannedDestination> Destinations = new List<CommandPlannedDestination>();
        // The platforms still to be sent: destinations the planner found missing.
        public List<string> MissingPlatforms { get { return Destinations.Where(d => d.Status == "Missing").Select(d => d.Platform).ToList(); } }
    }

    internal sealed class CommandPlannedDestination
    {
        public string Platform;
        public string AccountId;
        public string Status;
        public string Reason;
        public UnifiedCorrectionAction Move;
    }
}
