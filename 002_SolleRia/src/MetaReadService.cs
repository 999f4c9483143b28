/*
 * Reads Facebook Page and linked Instagram professional-account data from the Graph API through an
 * injected transport, and maps the JSON onto the model types. Every read except page discovery
 * starts with VerifySelectedPageAsync, which re-fetches the selected Page and linked account and
 * checks them against the grant. Lists come from Collection, which follows cursors checked by Next
 * and stops at 1,000 records or the configured page limit. Get builds each request for the
 * configured version, sends the bearer token, and turns transport, parse and HTTP faults into
 * MetaReadException. Collection rethrows expired and security faults but keeps partial rows for
 * other faults, while avatar and report lookups swallow failures and report them as unavailable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class MetaReadService
    {
        private const string IgPostFields = "id,caption,timestamp,permalink,like_count,comments_count";
        /// <summary>
        /// One to forty ASCII digits; used to check account, media, person and video ids before
        /// they reach a route or a result.
        /// </summary>
        private static readonly Regex NumericId = new Regex("^[0-9]{1,40}$");
        private readonly IAccountTransport transport;
        private readonly string version;
        /// <summary>
        /// Maximum number of pages one Collection call requests, from 1 to 20.
        /// </summary>
        private readonly int pageLimit;

        public MetaReadService(IAccountTransport transport, string graphVersion, int maxPages = 20)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            // Accepts "v1.0" through "v99.0"; "v26.1" and "v100.0" are rejected. The value is
            // spliced into every request path and into the path that Next expects.
            if (graphVersion == null || !Regex.IsMatch(graphVersion, @"^v[1-9][0-9]?\.0$")) throw new ArgumentException("Supply the explicitly configured Graph API version, such as v26.0.");
            if (maxPages < 1 || maxPages > 20) throw new ArgumentOutOfRangeException("maxPages");
            this.transport = transport;
            version = graphVersion;
            pageLimit = maxPages;
        }

        /// <summary>
        /// Rejects null, blank, over 16,384 characters, and any control or whitespace character,
        /// because the token is concatenated into the Authorization header. The input is returned
        /// unchanged.
        /// </summary>
        internal static string ValidateToken(string token)
        {
            if (String.IsNullOrWhiteSpace(token) || token.Length > 16384 || token.Any(c => Char.IsControl(c) || Char.IsWhiteSpace(c)))
                throw new ArgumentException("A valid ephemeral Meta user grant is required.");
            return token;
        }

        /// <summary>
        /// Throws with SecurityFailure set, so a bad id aborts the whole read rather than becoming
        /// a partial collection.
        /// </summary>
        private static void Id(string id)
        {
            if (id == null || !NumericId.IsMatch(id))
                throw new MetaReadException("Meta returned an invalid account identifier.", false, true);
        }

        /// <summary>
        /// Any non-object value, null included, becomes an empty dictionary, so chained Child and
        /// Text lookups yield "" instead of throwing.
        /// </summary>
        private static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        private static Dictionary<string, object> Child(Dictionary<string, object> value, string key) { object v; return value.TryGetValue(key, out v) ? Obj(v) : new Dictionary<string, object>(); }
        /// <summary>
        /// A missing key or a null value gives "". Numbers are formatted with the invariant
        /// culture, so an error code of 190 compares equal to "190" in Get.
        /// </summary>
        private static string Text(Dictionary<string, object> value, string key) { object v; return value.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// Requires "data" to hold a non-string sequence; otherwise it throws a non-security fault,
        /// which Collection turns into a partial result. Non-object entries become empty
        /// dictionaries.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Data(Dictionary<string, object> value)
        {
            object d; if (!value.TryGetValue("data", out d) || !(d is System.Collections.IEnumerable) || d is string) throw new MetaReadException("Meta returned an incomplete collection response.", false, false);
            return ((System.Collections.IEnumerable)d).Cast<object>().Select(Obj);
        }
        /// <summary>
        /// NumberStyles.None accepts plain digits only, so "1,200", "-5" and " 7" give null, as
        /// does a missing key.
        /// </summary>
        private static long? Count(Dictionary<string, object> value, string key) { long n; return Int64.TryParse(Text(value, key), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= 0 ? n : (long?)null; }
        private static DateTime? Date(Dictionary<string, object> value, string key)
        {
            DateTime y;
            // A timestamp without an offset is taken as UTC; one with a +01:00 offset is shifted
            // back one hour. Unparsable or missing text gives null.
            return DateTime.TryParse(Text(value, key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out y) ? y.ToUniversalTime() : (DateTime?)null;
        }

        private static DateTime? Unix(Dictionary<string, object> value, string key)
        {
            long n;
            // Zero, negative and unparsable values give null. Values at or above 253402300800 are
            // also rejected, which keeps AddSeconds inside DateTime's range.
            if (!long.TryParse(Text(value, key), out n) || n <= 0 || n >= 253402300800L) return null;
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(n);
        }
        /// <summary>
        /// Keys and values are percent-escaped, so fields "id,name" becomes "fields=id%2Cname";
        /// order follows dictionary enumeration.
        /// </summary>
        private static string Form(Dictionary<string, string> fields) { return String.Join("&", fields.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))); }

        private async Task<Dictionary<string, object>> Get(string route, string token, Dictionary<string, string> query, CancellationToken cancellation)
        {
            // The route is inserted into the path as given, which is why callers check ids before
            // building routes.
            Uri uri = new Uri("https://graph.facebook.com/" + version + "/" + route + "?" + Form(query));
            AccountHttpReply reply;
            // Cancellation is rethrown unchanged so callers can tell it from a network fault;
            // every other transport failure becomes a non-security MetaReadException.
            try { reply = await transport.SendAsync("GET", uri, new Dictionary<string, string> { { "Authorization", "Bearer " + token } }, null, cancellation).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (InvalidDataException) { throw new MetaReadException("Meta returned more data than this page can load.", false, false); }
            catch { throw new MetaReadException("Meta could not be reached. Retry this read when the connection is available.", false, false); }
            Dictionary<string, object> value;
            // Allows up to 16 MiB of JSON. Any parse failure becomes an unreadable-response fault,
            // and a non-object top level becomes an empty dictionary.
            try { value = Obj(new JavaScriptSerializer { MaxJsonLength = 16 * 1048576 }.DeserializeObject(reply.Body ?? "")); }
            catch { throw new MetaReadException("Meta returned an unreadable response.", false, false); }
            Dictionary<string, object> fault = Child(value, "error");
            // Checked before the status code so expiry is flagged as Expired on any status, which
            // lets Collection rethrow it.
            if (Text(fault, "code") == "190") throw new MetaReadException("Meta authorization expired or was revoked. Reconnect through the authorized sign-in flow.", true, false);
            // An "error" object fails the read even with a 2xx status; 403 and 429 get specific
            // messages, and other statuses include the number.
            if (reply.StatusCode < 200 || reply.StatusCode >= 300 || fault.Count > 0)
                throw new MetaReadException(reply.StatusCode == 403 ? "Meta denied this read. Check the granted permission and selected Page access." : reply.StatusCode == 429 ? "Meta rate limit reached. Retry later." : "Meta rejected this read (HTTP " + reply.StatusCode + ").", false, false);
            return value;
        }

        /// <summary>
        /// Returns null when there is no next link. Otherwise it requires an https link to
        /// graph.facebook.com on port 443, with no user info and exactly the same version and
        /// route, plus a cursor of 1 to 2,048 non-control characters not already in seen. Only the
        /// cursor is returned; the caller rebuilds the request from its own route and fields, so
        /// other parameters in the link are ignored.
        /// </summary>
        private string Next(Dictionary<string, object> response, string route, HashSet<string> seen)
        {
            Dictionary<string, object> paging = Child(response, "paging");
            string next = Text(paging, "next");
            if (next == "") return null;
            Uri parsed;
            if (!Uri.TryCreate(next, UriKind.Absolute, out parsed) || parsed.Scheme != "https" || parsed.Host != "graph.facebook.com" || parsed.Port != 443 || !String.IsNullOrEmpty(parsed.UserInfo) || parsed.AbsolutePath != "/" + version + "/" + route)
                throw new MetaReadException("Meta returned an unexpected pagination destination. Read stopped safely.", false, true);
            string after = Text(Child(paging, "cursors"), "after");
            if (after.Length == 0 || after.Length > 2048 || after.Any(Char.IsControl) || !seen.Add(after))
                throw new MetaReadException("Meta returned an invalid or repeated pagination cursor. Read stopped safely.", false, true);
            Dictionary<string, string> q = new Dictionary<string, string>();
            // Form-style decoding turns '+' into a space before unescaping; any exception here is
            // reported as a security fault.
            try { foreach (string part in parsed.Query.TrimStart('?').Split('&')) { string[] kv = part.Split(new[] { '=' }, 2); if (kv.Length == 2) q[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1].Replace('+', ' ')); } }
            catch { throw new MetaReadException("Meta returned an invalid pagination query.", false, true); }
            // The cursor in the body must equal the "after" parameter of the next link, or paging
            // stops with a security fault.
            string qafter; if (!q.TryGetValue("after", out qafter) || qafter != after) throw new MetaReadException("Meta pagination cursor did not match the response. Read stopped safely.", false, true);
            return after;
        }

        /// <summary>
        /// Pages 50 records at a time, to at most pageLimit pages and 1,000 records. With pageLimit
        /// 20 and full pages, the twentieth page brings the count to 1,000 and a further cursor
        /// marks the result truncated. With pageLimit 5, the loop ends after 250 records with the
        /// page-limit reason.
        /// </summary>
        private async Task<MetaReadCollection<T>> Collection<T>(string route, string token, string fields, Func<Dictionary<string, object>, T> convert, CancellationToken cancellation)
        {
            MetaReadCollection<T> v = new MetaReadCollection<T> { Items = new List<T>() };
            string after = null;
            HashSet<string> seen = new HashSet<string>();
            for (int page = 0; page < pageLimit; page++)
            {
                try
                {
                    Dictionary<string, string> q = new Dictionary<string, string> { { "fields", fields }, { "limit", "50" } };
                    if (after != null) q["after"] = after;
                    Dictionary<string, object> response = await Get(route, token, q, cancellation).ConfigureAwait(false);
                    var data = Data(response).ToList();
                    // A single page holding more than 1,000 entries is treated as a security fault
                    // and aborts the read.
                    if (data.Count > 1000) throw new MetaReadException("Meta returned too many records in one page.", false, true);
                    foreach (Dictionary<string, object> item in data)
                    {
                        // The cap is checked before each add, so Items never exceeds 1,000 and the
                        // rest of that page is dropped.
                        if (v.Items.Count >= 1000) { v.Truncated = true; v.UnavailableReason = "Read capped at 1,000 records; additional records are unavailable."; return v; }
                        v.Items.Add(convert(item));
                    }
                    // Called after the page's rows are added; a bad cursor is a security fault, so
                    // the rows gathered so far are not returned.
                    after = Next(response, route, seen);
                    if (after == null) { v.Complete = true; return v; }
                    if (v.Items.Count >= 1000) { v.Truncated = true; v.UnavailableReason = "Read capped at 1,000 records; additional pages are unavailable."; return v; }
                }
                catch (MetaReadException exception)
                {
                    // Expired and security faults escape. Network, HTTP, parse and Data faults,
                    // and non-security faults thrown by convert, leave the gathered rows with
                    // Complete false. Exceptions of other types from convert are not caught here.
                    if (exception.Expired || exception.SecurityFailure) throw;
                    v.UnavailableReason = exception.Message;
                    // Keep the records gathered before the partial read fault.
                    return v;
                }
            }
            // Reached only when every page had a next cursor and fewer than 1,000 records had been
            // gathered.
            v.Truncated = true;
            v.UnavailableReason = "Read capped at the configured page limit; additional pages are unavailable.";
            return v;
        }

        internal Task<MetaReadCollection<MetaReadIdentity>> AssignedInstagramAsync(string token, CancellationToken cancel)
        {
            // A row without a numeric id aborts the read. A blank username is a non-security
            // fault, so the collection ends as partial at that row.
            return Collection("me/assigned_instagram_accounts", token, "id,username", delegate (Dictionary<string, object> row)
            {
                string id = Text(row, "id"), name = Text(row, "username");
                Id(id);
                if (String.IsNullOrWhiteSpace(name)) throw new MetaReadException("Instagram did not identify the authorized profile.", false, false);
                return new MetaReadIdentity { InstagramId = id, InstagramUsername = name, ObservedUtc = DateTime.UtcNow };
            }, cancel);
        }

        internal Task<MetaReadCollection<MetaObservedPost>> InstagramMediaAsync(MetaReadIdentity identity, string token, CancellationToken cancel)
        {
            // Checked before the id is spliced into the media route.
            Id(identity.InstagramId);
            return Collection(identity.InstagramId + "/media", token, "id,caption,timestamp,permalink,like_count,comments_count,media_type,thumbnail_url,media_url", row => InstagramPost(row, identity.InstagramId), cancel);
        }

        /// <summary>
        /// Discovers manageable Pages. Supply only an ephemeral user grant.
        /// </summary>
        public Task<MetaReadCollection<MetaPageGrant>> DiscoverPagesAsync(MetaUserGrant grant, CancellationToken cancellation)
        {
            if (grant == null) throw new ArgumentNullException("grant");
            // The Page id must be numeric, and a linked Instagram id is checked only when present.
            // The Page token passes through ValidateToken, whose ArgumentException is not caught
            // by Collection, so one bad token fails the whole discovery.
            return Collection("me/accounts", grant.Token, "id,name,tasks,access_token,instagram_business_account", delegate (Dictionary<string, object> item)
            {
                string id = Text(item, "id"); Id(id);
                string insta = Text(Child(item, "instagram_business_account"), "id"); if (insta != "") Id(insta);
                string pageToken = ValidateToken(Text(item, "access_token"));
                // Tasks must be a non-string sequence, otherwise an empty array; each entry is
                // converted with the invariant culture.
                object tasks; string[] t = item.TryGetValue("tasks", out tasks) && tasks is System.Collections.IEnumerable && !(tasks is string) ? ((System.Collections.IEnumerable)tasks).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray() : new string[0];
                return new MetaPageGrant(id, Text(item, "name"), insta, t, pageToken);
            }, cancellation);
        }

        /// <summary>
        /// Re-fetches the selected Page grant and verifies the Page and its linked professional
        /// Instagram account before any Instagram operation.
        /// </summary>
        public async Task<MetaReadIdentity> VerifySelectedPageAsync(MetaPageGrant selected, CancellationToken cancellation)
        {
            if (selected == null) throw new ArgumentNullException("selected");
            // A standalone account has no Page to re-fetch, so it is verified by finding its id
            // among the token's assigned accounts. An id that appears twice makes SingleOrDefault
            // throw, and an id beyond the 1,000-record cap is not found.
            if (selected.PageId == null && selected.StandaloneInstagram)
            {
                MetaReadCollection<MetaReadIdentity> personal = await AssignedInstagramAsync(selected.Token, cancellation).ConfigureAwait(false);
                MetaReadIdentity assigned = personal.Items.SingleOrDefault(delegate (MetaReadIdentity a) { return a.InstagramId == selected.InstagramId; });
                if (assigned == null) throw new MetaReadException("Instagram could not verify access to the selected account.", false, false);
                return assigned;
            }
            Id(selected.PageId);
            // The Page is re-fetched with the Page token itself; both the Page id and the linked
            // account must match the grant. When neither has a link, "" equals "".
            Dictionary<string, object> page = await Get(selected.PageId, selected.Token, new Dictionary<string, string> { { "fields", "id,name,instagram_business_account" } }, cancellation).ConfigureAwait(false);
            string account = Text(Child(page, "instagram_business_account"), "id");
            if (Text(page, "id") != selected.PageId || account != selected.InstagramId)
                throw new MetaReadException("The selected Page or linked Instagram account changed. Select and authorize the intended Page again.", false, true);
            // InstagramId is "" rather than null when no account is linked, and
            // ReadSelectedPageAsync tests for "".
            var identity = new MetaReadIdentity { PageId = selected.PageId, PageName = Text(page, "name"), InstagramId = account, ObservedUtc = DateTime.UtcNow };
            if (account != "")
            {
                Id(account);
                // Only a linked account is looked up, and it must echo its id and a non-blank
                // username.
                Dictionary<string, object> instagram = await Get(account, selected.Token, new Dictionary<string, string> { { "fields", "id,username" } }, cancellation).ConfigureAwait(false);
                if (Text(instagram, "id") != account || String.IsNullOrWhiteSpace(Text(instagram, "username")))
                    throw new MetaReadException("Instagram did not verify the selected linked account.", false, true);
                identity.InstagramUsername = Text(instagram, "username");
            }
            return identity;
        }

        private static MetaObservedPost PagePost(Dictionary<string, object> item, string page)
        {
            string id = Text(item, "id");
            // Accepts a bare numeric id or the "page_post" form. For page "123", "123_456" passes
            // and "999_456" is a security fault; a bare id skips the page check.
            if (!Regex.IsMatch(id, @"^[0-9]{1,40}(_[0-9]{1,40})?$") || (id.Contains("_") && !id.StartsWith(page + "_", StringComparison.Ordinal))) throw new MetaReadException("A returned post does not match the selected Page.", false, true);
            bool parsedPublished;
            bool? published = Boolean.TryParse(Text(item, "is_published"), out parsedPublished) ? parsedPublished : (bool?)null;
            return new MetaObservedPost {
                Id = id, Platform = "Facebook", AccountId = page,
                PreviewImageUrl = Text(item, "full_picture"),
                Caption = Text(item, "message"), Permalink = Text(item, "permalink_url"),
                CreatedUtc = Date(item, "created_time"),
                PublishedUtc = published == true ? Date(item, "created_time") : null,
                ScheduledUtc = Unix(item, "scheduled_publish_time"), IsPublished = published };
        }

        private static MetaObservedPost InstagramPost(Dictionary<string, object> item, string account)
        {
            string id = Text(item, "id");
            Id(id);
            string mediaType = Text(item, "media_type");
            string preview = Text(item, "thumbnail_url");
            // Videos use thumbnail_url as the image preview and media_url as the video preview;
            // images and carousels fall back to media_url when no thumbnail is given.
            if (String.IsNullOrWhiteSpace(preview) && (mediaType == "IMAGE" || mediaType == "CAROUSEL_ALBUM")) preview = Text(item, "media_url");
            return new MetaObservedPost {
                Id = id,
                Platform = "Instagram",
                AccountId = account,
                Caption = Text(item, "caption"),
                IsVideo = mediaType == "VIDEO",
                PreviewImageUrl = preview,
                PreviewVideoUrl = mediaType == "VIDEO" ? Text(item, "media_url") : null,
                Permalink = Text(item, "permalink"),
                PublishedUtc = Date(item, "timestamp"),
                IsPublished = true,
                Likes = Count(item, "like_count"),
                Comments = Count(item, "comments_count")
            };
        }

        /// <summary>
        /// Returns null unless exactly one row has this metric name with the "lifetime" period and
        /// holds exactly one sample; that sample's value then goes through Count. The first check
        /// returns null where Data would throw, because the insights child is often absent.
        /// </summary>
        internal static long? MediaViews(Dictionary<string, object> insights, string metric)
        {
            object values; if (!insights.TryGetValue("data", out values) || !(values is System.Collections.IEnumerable) || values is string) return null;
            var rows = Data(insights).Where(r => Text(r, "name") == metric && Text(r, "period") == "lifetime").ToList();
            if (rows.Count != 1) return null;
            object samples; if (!rows[0].TryGetValue("values", out samples) || !(samples is System.Collections.IEnumerable) || samples is string) return null;
            var list = ((System.Collections.IEnumerable)samples).Cast<object>().ToList();
            if (list.Count != 1) return null;
            return Count(Obj(list[0]), "value");
        }

        /// <summary>
        /// Silently reads content metrics through the Graph API. Missing or permission-limited metrics are left as unavailable.
        /// Supply one explicitly verified selected grant; no account is selected or recovered implicitly.
        /// </summary>
        public async Task<MetaReadSnapshot> ReadRankedPostsAsync(MetaPageGrant selected, string platform, CancellationToken cancellation)
        {
            // Matched exactly; "instagram" in lower case is rejected.
            if (platform != "Instagram" && platform != "Facebook") throw new ArgumentException("Choose a Meta platform.");
            MetaReadIdentity identity = await VerifySelectedPageAsync(selected, cancellation).ConfigureAwait(false);
            bool ig = platform == "Instagram";
            string account = ig ? identity.InstagramId : identity.PageId;
            // Happens, for example, when Instagram is chosen for a Page with no linked account.
            if (String.IsNullOrWhiteSpace(account)) throw new InvalidOperationException("Connect the intended " + platform + " account first.");
            string metric = ig ? "views" : "post_media_view";
            string fields = ig ? "id,caption,timestamp,permalink,like_count,comments_count,media_type" : "id,message,created_time,is_published,permalink_url,attachments{media_type,type,target}";
            // Requests the per-post metric inline; for Facebook the field list ends with
            // ",insights.metric(post_media_view)".
            string expression = fields + ",insights.metric(" + metric + ")";
            MetaReadCollection<MetaObservedPost> published = await Collection(account + (ig ? "/media" : "/published_posts"), selected.Token, expression,
                delegate (Dictionary<string, object> item)
                {
                    MetaObservedPost p = ig ? InstagramPost(item, account) : PagePost(item, account);
                    p.Views = MediaViews(Child(item, "insights"), metric);
                    // Overwrites the flag set by the row parser, using attachments and permalink
                    // for Facebook.
                    p.IsVideo = ig ? Text(item, "media_type") == "VIDEO" : FacebookVideo(item);
                    if (!ig && p.IsVideo) p.VideoId = FacebookVideoId(item);
                    return p;
                }, cancellation).ConfigureAwait(false);
            // Return partial published rows with explicit limitation; every other read fault has already thrown.
            if (!published.Items.Any() && !String.IsNullOrEmpty(published.UnavailableReason))
                throw new InvalidOperationException(platform + " per-post views could not be read. " + published.UnavailableReason);
            // Only the chosen platform's published collection is set; the other and
            // FacebookScheduled stay null.
            return new MetaReadSnapshot { Identity = identity, InstagramPublished = ig ? published : null, FacebookPublished = ig ? null : published, ObservedUtc = DateTime.UtcNow };
        }

        internal static bool FacebookVideo(Dictionary<string, object> item)
        {
            Dictionary<string, object> attachments = Child(item, "attachments");
            // A video attachment is one whose media_type is "video" or whose type starts with
            // "video". A "data" member that is not a sequence makes Data throw a non-security
            // fault.
            if (attachments.ContainsKey("data") && Data(attachments).Any(a => Text(a, "media_type") == "video" || Text(a, "type").StartsWith("video", StringComparison.Ordinal))) return true;
            Uri link;
            // Fallback: an https facebook.com link whose path has /reel/, /reels/ or /videos/
            // followed by digits, as in "/page/videos/123/".
            return Uri.TryCreate(Text(item, "permalink_url"), UriKind.Absolute, out link) && link.Scheme == "https" && (link.Host == "www.facebook.com" || link.Host == "facebook.com") && Regex.IsMatch(link.AbsolutePath, @"/(reels?|videos)/[0-9]+(/|$)");
        }

        internal static string FacebookVideoId(Dictionary<string, object> item)
        {
            Dictionary<string, object> attachments = Child(item, "attachments");
            if (!attachments.ContainsKey("data")) return null;
            List<Dictionary<string, object>> media = Data(attachments).Where(a => Text(a, "media_type") == "video" || Text(a, "type").StartsWith("video", StringComparison.Ordinal)).ToList();
            // Needs exactly one video attachment; two or none give null, as does a non-numeric
            // target id.
            if (media.Count != 1) return null;
            string id = Text(Child(media[0], "target"), "id");
            return NumericId.IsMatch(id) ? id : null;
        }

        /// <summary>Reads one configured Page's recent standard posts only; campaign or ad-only posts are unavailable here. Verifies the supplied Page grant before any post is returned.</summary>
        public async Task<MetaReadSnapshot> ReadSelectedPageAsync(MetaPageGrant selected, CancellationToken cancellation)
        {
            MetaReadIdentity identity = await VerifySelectedPageAsync(selected, cancellation).ConfigureAwait(false);
            string fields = "id,message,created_time,scheduled_publish_time,is_published,permalink_url,full_picture";
            // The three reads are started before any await so they run concurrently. WhenAll
            // rethrows if any escapes Collection, and Result is read only after all have finished.
            Task<MetaReadCollection<MetaObservedPost>> scheduled = Collection(selected.PageId + "/scheduled_posts", selected.Token, fields, a => PagePost(a, selected.PageId), cancellation);
            Task<MetaReadCollection<MetaObservedPost>> pagePublished = Collection(selected.PageId + "/published_posts", selected.Token, fields, a => PagePost(a, selected.PageId), cancellation);
            // Placeholder used when the verified identity has no linked account ("" id).
            MetaReadCollection<MetaObservedPost> igPublished = new MetaReadCollection<MetaObservedPost> { Items = new List<MetaObservedPost>(), UnavailableReason = "No professional Instagram account is linked to the selected Page." };
            Task<MetaReadCollection<MetaObservedPost>> instagramPublished = Task.FromResult(igPublished);
            if (identity.InstagramId != "")
                instagramPublished = Collection(identity.InstagramId + "/media", selected.Token, "id,caption,timestamp,permalink,like_count,comments_count,media_type,thumbnail_url,media_url", a => InstagramPost(a, identity.InstagramId), cancellation);
            await Task.WhenAll(scheduled, pagePublished, instagramPublished).ConfigureAwait(false);
            return new MetaReadSnapshot { Identity = identity, FacebookScheduled = scheduled.Result, FacebookPublished = pagePublished.Result, InstagramPublished = instagramPublished.Result, ObservedUtc = DateTime.UtcNow };
        }

        /// <summary>Reads a directly connected Instagram account's published media; it has no Page, so both Facebook collections are empty with their reason.</summary>
        public async Task<MetaReadSnapshot> ReadStandaloneInstagramAsync(MetaPageGrant selected, CancellationToken cancellation)
        {
            MetaReadIdentity identity = await VerifySelectedPageAsync(selected, cancellation).ConfigureAwait(false);
            // The identity from the assigned-accounts path supplies the media route.
            MetaReadCollection<MetaObservedPost> published = await InstagramMediaAsync(identity, selected.Token, cancellation).ConfigureAwait(false);
            // A factory gives each Facebook collection its own instance with the same reason.
            Func<MetaReadCollection<MetaObservedPost>> none = () => new MetaReadCollection<MetaObservedPost> { Items = new List<MetaObservedPost>(), UnavailableReason = "No Facebook Page is connected to this Instagram account." };
            return new MetaReadSnapshot { Identity = identity, FacebookScheduled = none(), FacebookPublished = none(), InstagramPublished = published, ObservedUtc = DateTime.UtcNow };
        }

        /// <summary>Reads supporter comments separately because each endpoint has distinct metric availability. Supply only the verified selected Page grant.</summary>
        public async Task<SupporterSource> ReadCommentsAsync(string workspace, MetaPageGrant grant, string platform, bool canReply, CancellationToken token, DateTime? sinceUtc = null)
        {
            MetaReadIdentity identity = await VerifySelectedPageAsync(grant, token).ConfigureAwait(false);
            // Any platform other than "Instagram" is read as the Facebook Page.
            bool ig = platform == "Instagram";
            string account = ig ? identity.InstagramId : identity.PageId;
            if (String.IsNullOrEmpty(account)) throw new InvalidOperationException("No Instagram account is linked to this Page.");
            var source = new SupporterSource
            {
                Platform = platform,
                Account = account,
                Complete = true,
                WindowStartUtc = sinceUtc
            };
            string creatorAvatar = null;
            var avatarsByPersonId = new Dictionary<string, string>();
            // The creator avatar is optional: any failure other than cancellation leaves it null,
            // and it is used only when the response echoes the account id.
            try
            {
                var identityResponse = await Get(account, grant.Token,
                    new Dictionary<string, string>
                    {
                        { "fields", ig ? "id,profile_picture_url" : "id,picture.type(normal)" }
                    }, token).ConfigureAwait(false);
                if (Text(identityResponse, "id") == account)
                    creatorAvatar = ig ? Text(identityResponse, "profile_picture_url") : Text(Child(Child(identityResponse, "picture"), "data"), "url");
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            // The identity converter keeps raw post dictionaries, which supply the id and title
            // below.
            var readings = await Collection(account + (ig ? "/media" : "/published_posts"), grant.Token, ig ? "id,caption,timestamp" : "id,message,created_time", item => item, token).ConfigureAwait(false);
            // Unlike the other reads, any partial post read fault other than a capped read aborts
            // the comment refresh; a capped read goes on as a partial history.
            if (readings.Items == null || (!readings.Truncated && !String.IsNullOrEmpty(readings.UnavailableReason))) throw new InvalidOperationException(readings.UnavailableReason ?? "Posts unavailable.");
            // For example, 140 posts means only the first 100 are read and Complete is false.
            source.Complete = readings.Complete && readings.Items.Count <= 100;
            foreach (var post in readings.Items.Take(100))
            {
                string postId = Text(post, "id");
                // Checked before the id is spliced into the comments route.
                if (!Regex.IsMatch(postId, @"^[0-9_]{1,100}$")) throw new InvalidOperationException("Invalid Meta post identity.");
                string endpoint = postId + "/comments";
                string after = null;
                var cursors = new HashSet<string>();
                // At most 10 pages of 50, so up to 500 top-level comments per post.
                for (int page = 0; page < 10; page++)
                {
                    var query = new Dictionary<string, string>
                    {
                        { "fields", ig
                            ? "id,text,username,from,timestamp,replies{id,text,username,timestamp}"
                            : "id,message,from,created_time,comments{id,message,from,created_time}" },
                        { "limit", "50" }
                    };
                    if (after != null) query["after"] = after;
                    // Ask for sender avatars first; when that read fails, read again with the basic fields.
                    string basicFields = query["fields"];
                    // For Facebook, Replace hits both "from," occurrences, so the comment and its
                    // nested replies both get the expanded sender.
                    query["fields"] = ig ? basicFields + ",user{id,profile_picture_url}" : basicFields.Replace("from,", "from{id,name,picture},");
                    Dictionary<string, object> response = null;
                    try { response = await Get(endpoint, grant.Token, query, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; } catch { }
                    // The fallback read without extra fields is not caught, so its failure aborts
                    // the refresh.
                    if (response == null) { query["fields"] = basicFields; response = await Get(endpoint, grant.Token, query, token).ConfigureAwait(false); }
                    foreach (Dictionary<string, object> item in Data(response))
                    {
                        string id = Text(item, "id");
                        if (String.IsNullOrEmpty(id)) continue;
                        var comment = new SupporterComment
                        {
                            Workspace = workspace,
                            Account = account,
                            Platform = platform,
                            Id = id,
                            PostId = postId,
                            PostTitle = Text(post, ig ? "caption" : "message"),
                            Author = ig ? Text(item, "username") : Text(Child(item, "from"), "name"),
                            Text = Text(item, ig ? "text" : "message"),
                            CreatedUtc = Date(item, ig ? "timestamp" : "created_time") ?? DateTime.MinValue,
                            ObservedUtc = DateTime.UtcNow,
                            CanReply = canReply
                        };
                        if (sinceUtc.HasValue && comment.CreatedUtc != DateTime.MinValue && comment.CreatedUtc < sinceUtc.Value) continue;
                        comment.CreatorAvatarUrl = creatorAvatar;
                        comment.AuthorAvatarUrl = ig
                            ? Text(Child(item, "user"), "profile_picture_url")
                            : Text(Child(Child(Child(item, "from"), "picture"), "data"), "url");
                        // Instagram fallback: the author comes from from.username when missing,
                        // and the avatar from a profile_pic lookup by numeric person id.
                        if (ig && String.IsNullOrEmpty(comment.AuthorAvatarUrl))
                        {
                            Dictionary<string, object> person = Child(item, "from");
                            if (String.IsNullOrEmpty(comment.Author)) comment.Author = Text(person, "username");
                            string personId = Text(person, "id");
                            if (Regex.IsMatch(personId, @"^[0-9]{1,40}$"))
                            {
                                string avatar;
                                // Results are cached per person, failures as null, so each person
                                // is looked up at most once per refresh.
                                if (!avatarsByPersonId.TryGetValue(personId, out avatar))
                                {
                                    avatar = null;
                                    try
                                    {
                                        Dictionary<string, object> profile = await Get(personId, grant.Token,
                                            new Dictionary<string, string>
                                            {
                                                { "fields", "id,profile_pic" }
                                            }, token).ConfigureAwait(false);
                                        if (Text(profile, "id") == personId)
                                            avatar = Text(profile, "profile_pic");
                                    }
                                    catch (OperationCanceledException) { throw; }
                                    catch { }
                                    avatarsByPersonId[personId] = avatar;
                                }
                                comment.AuthorAvatarUrl = avatar;
                            }
                        }
                        if (!ig && String.IsNullOrEmpty(comment.AuthorAvatarUrl))
                        {
                            string personId = Text(Child(item, "from"), "id");
                            if (Regex.IsMatch(personId, @"^[0-9]{1,40}$"))
                            {
                                string avatar;
                                if (!avatarsByPersonId.TryGetValue(personId, out avatar))
                                {
                                    avatar = null;
                                    try
                                    {
                                        // With redirect=false the picture edge returns JSON whose
                                        // data.url holds the image address.
                                        Dictionary<string, object> profile = await Get(personId + "/picture", grant.Token,
                                            new Dictionary<string, string>
                                            {
                                                { "redirect", "false" },
                                                { "type", "normal" }
                                            }, token).ConfigureAwait(false);
                                        avatar = Text(Child(profile, "data"), "url");
                                    }
                                    catch (OperationCanceledException) { throw; }
                                    catch { }
                                    avatarsByPersonId[personId] = avatar;
                                }
                                comment.AuthorAvatarUrl = avatar;
                            }
                        }
                        if (String.IsNullOrEmpty(comment.Author)) comment.Author = "Supporter";
                        object replies;
                        // Replies sit under "replies" on Instagram and nested "comments" on
                        // Facebook. A reply counts as the creator's when its username matches the
                        // verified username, or its sender id equals the Page id; the last such
                        // reply sets the Sent fields.
                        Dictionary<string, object> replyContainer = Child(item, ig ? "replies" : "comments");
                        if (replyContainer.TryGetValue("data", out replies) && replies is System.Collections.IEnumerable)
                            foreach (object raw in (System.Collections.IEnumerable)replies)
                            {
                                Dictionary<string, object> reply = Obj(raw);
                                bool mine = ig ? Text(reply, "username") == identity.InstagramUsername : Text(Child(reply, "from"), "id") == account;
                                if (mine) { comment.SentId = Text(reply, "id"); comment.SentText = Text(reply, ig ? "text" : "message"); comment.SendState = "Sent"; }
                            }
                        source.Comments.Add(comment);
                    }
                    // Each post has its own cursor set, and the route checked is that post's
                    // comments endpoint.
                    after = Next(response, endpoint, cursors);
                    if (after == null) break;
                    // The tenth page still had a next link, so comments beyond 500 are left
                    // unread.
                    if (page == 9) source.Complete = false;
                }
            }
            source.ReceivedUtc = DateTime.UtcNow;
            source.Message = source.Complete ? "Comments refreshed" : "Partial comment history · latest 100 posts";
            return source;
        }

        /// <summary>
        /// Turns any failure other than cancellation into null, so one failed day is recorded
        /// instead of failing the whole report.
        /// </summary>
        internal static async Task<List<AnalyticsDailyPoint>> PreserveAvailableDay(Func<Task<List<AnalyticsDailyPoint>>> read)
        {
            try
            {
                return await read().ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        private async Task<List<AnalyticsDailyPoint>> ReadInstagramAnalyticsDay(string account, string access, DateTime day,
            SemaphoreSlim limit, CancellationToken token)
        {
            // Acquired before the try so Release runs only after a successful wait; the slot is
            // shared with ReadReportPart.
            await limit.WaitAsync(token).ConfigureAwait(false);
            try
            {
                Dictionary<string, object> response;
                var query = new Dictionary<string, string>
                {
                    { "metric", "views" },
                    { "period", "day" },
                    { "metric_type", "total_value" },
                    { "since", day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    { "until", day.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                };
                response = await Get(account + "/insights", access, query, token).ConfigureAwait(false);
                var points = new List<AnalyticsDailyPoint>();
                foreach (Dictionary<string, object> row in Data(response))
                {
                    if (Text(row, "name") != "views") continue;
                    object total;
                    long? value = row.TryGetValue("total_value", out total)
                        ? Count(Obj(total), "value") : null;
                    if (value.HasValue) points.Add(new AnalyticsDailyPoint
                    {
                        Platform = "Instagram", AccountId = account, Date = day, Views = value.Value
                    });
                }
                // More than one total for a day is rejected; PreserveAvailableDay then marks that
                // day as failed.
                if (points.Count > 1) throw new InvalidOperationException("Instagram returned duplicate daily view totals.");
                return points;
            }
            finally { limit.Release(); }
        }

        /// <summary>
        /// Returns null on any failure other than cancellation, expiry included, so callers report
        /// the part as unavailable.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadReportPart(string route, string access,
            Dictionary<string, string> query, SemaphoreSlim limit, CancellationToken token)
        {
            await limit.WaitAsync(token).ConfigureAwait(false);
            try { return await Get(route, access, query, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
            finally { limit.Release(); }
        }

        /// <summary>Reports configured Page/linked account follower totals and daily Meta-reported views, per platform.</summary>
        public async Task<MetaAnalyticsData> ReadAnalyticsAsync(MetaPageGrant grant, DateTime start, DateTime end, CancellationToken token)
        {
            MetaReadIdentity identity = await VerifySelectedPageAsync(grant, token).ConfigureAwait(false);
            var data = new MetaAnalyticsData { PageId = identity.PageId, InstagramId = identity.InstagramId };
            var incomplete = new List<string>();
            // Four slots cap concurrent Graph requests across follower, Facebook insight and
            // per-day Instagram reads; all tasks finish before disposal.
            using (var limit = new SemaphoreSlim(4, 4))
            {
                var platforms = new Dictionary<string, Task<Dictionary<string, object>>>();
                foreach (string platform in new[] { "Facebook", "Instagram" })
                {
                    string id = platform == "Facebook" ? identity.PageId : identity.InstagramId;
                    if (String.IsNullOrEmpty(id)) continue;
                    platforms.Add(platform, ReadReportPart(id, grant.Token,
                        new Dictionary<string, string> { { "fields", "id,followers_count" } }, limit, token));
                }
                var parts = new List<Task>(platforms.Values);
                Task<Dictionary<string, object>> facebook = null;
                if (platforms.ContainsKey("Facebook"))
                {
                    var facebookQuery = new Dictionary<string, string>
                    {
                        { "metric", "page_media_view" }, { "period", "day" },
                        { "since", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                        { "until", end.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                    };
                    facebook = ReadReportPart(identity.PageId + "/insights", grant.Token, facebookQuery, limit, token);
                    parts.Add(facebook);
                }
                var instagramDays = new List<Task<List<AnalyticsDailyPoint>>>();
                if (platforms.ContainsKey("Instagram"))
                    for (DateTime day = start.Date; day <= end.Date; day = day.AddDays(1))
                    {
                        // A per-iteration copy, since the for variable is shared and its final
                        // value would reach every lambda.
                        DateTime requestedDay = day;
                        Task<List<AnalyticsDailyPoint>> task = PreserveAvailableDay(
                            () => ReadInstagramAnalyticsDay(identity.InstagramId, grant.Token, requestedDay, limit, token));
                        instagramDays.Add(task);
                        parts.Add(task);
                    }
                await Task.WhenAll(parts).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                foreach (KeyValuePair<string, Task<Dictionary<string, object>>> platform in platforms)
                {
                    string account = platform.Key == "Facebook" ? identity.PageId : identity.InstagramId;
                    Dictionary<string, object> d = platform.Value.Result;
                    // A total counts only when the response echoes the expected account id.
                    if (d == null || Text(d, "id") != account) incomplete.Add(platform.Key + " follower total unavailable");
                    else if (platform.Key == "Facebook") data.FacebookFollowers = Count(d, "followers_count");
                    else data.InstagramFollowers = Count(d, "followers_count");
                }
                if (facebook != null)
                {
                    if (facebook.Result == null) incomplete.Add("Facebook daily insights unavailable with current access");
                    else
                    {
                        try
                        {
                            var facebookDays = new List<AnalyticsDailyPoint>();
                            foreach (Dictionary<string, object> row in Data(facebook.Result))
                            {
                                if (Text(row, "name") != "page_media_view") continue;
                                object rawValues;
                                if (!row.TryGetValue("values", out rawValues) || !(rawValues is IEnumerable)) continue;
                                foreach (object raw in (IEnumerable)rawValues)
                                {
                                    Dictionary<string, object> item = Obj(raw);
                                    long? value = Count(item, "value");
                                    DateTimeOffset boundary;
                                    if (!value.HasValue || !DateTimeOffset.TryParse(Text(item, "end_time"),
                                            CultureInfo.InvariantCulture, DateTimeStyles.None, out boundary)) continue;
                                    // end_time closes the day being reported, so the date before
                                    // it is the day; the date is taken in end_time's own offset.
                                    // Days outside start to end are dropped.
                                    DateTime day = boundary.Date.AddDays(-1);
                                    if (day >= start.Date && day <= end.Date) facebookDays.Add(new AnalyticsDailyPoint
                                    {
                                        Platform = "Facebook", AccountId = identity.PageId, Date = day, Views = value.Value
                                    });
                                }
                            }
                            data.Daily.AddRange(facebookDays);
                            // Facebook is marked completed whenever its response parsed, even with
                            // zero days, which only adds a note.
                            data.CompletedPlatforms.Add("Facebook");
                            if (facebookDays.Count == 0) incomplete.Add("Facebook returned no daily view report");
                        }
                        catch { incomplete.Add("Facebook daily insights unavailable with current access"); }
                    }
                }
                if (platforms.ContainsKey("Instagram"))
                {
                    int returned = 0;
                    for (int day = 0; day < instagramDays.Count; day++)
                    {
                        List<AnalyticsDailyPoint> points = instagramDays[day].Result;
                        // The index maps back to start.Date plus that many days, matching creation
                        // order.
                        if (points == null) data.FailedInstagramDates.Add(start.Date.AddDays(day));
                        else { data.Daily.AddRange(points); returned += points.Count; }
                    }
                    int failed = data.FailedInstagramDates.Count;
                    if (failed > 0) incomplete.Add("Instagram returned partial daily reports; " + failed + " day request(s) failed");
                    if (returned == 0) incomplete.Add("Instagram returned no daily view report");
                    // Instagram counts as completed if at least one day request succeeded, even
                    // when it returned no points.
                    if (failed < instagramDays.Count) data.CompletedPlatforms.Add("Instagram");
                }
            }
            data.ReceivedUtc = DateTime.UtcNow;
            // Notes are joined with ". ", so two notes read "A. B."
            data.Status = incomplete.Count > 0 ? String.Join(". ", incomplete) + "." : "Meta daily views are platform-reported; reporting delays apply.";
            return data;
        }
    }
}
