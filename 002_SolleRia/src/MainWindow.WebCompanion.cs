/*
 * Runs a loopback HTTP endpoint that a browser page at CompanionOrigin pairs with, so the page can
 * read a workspace's calendar snapshot, fetch video previews and submit post commands.
 * ConnectWebCompanion opens a listener per workspace on a free port, hands it to ServeWebCompanion
 * together with a random proof, and opens the browser with port and proof in the URL fragment.
 * CompanionRequest handles one accepted client: it checks Origin and Host, answers preflights, and
 * requires "Bearer " + proof before serving /preview, /post or /snapshot. Listeners live in
 * companionListeners keyed by workspace and are all stopped when the window closes. The last few
 * methods move the setup guide between steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private void ConnectWebCompanion()
        {
            // In demo mode nothing is opened; the user only gets a notice.
            if (demo) { Notify("Open a creator workspace to connect MM Web."); return; }
            var workspace = Wid;
            // Two GUIDs in "N" format give a 64-character hex token, which every authorized
            // request must send as its bearer token.
            var proof = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            try
            {
                TcpListener oldListener;
                // Reconnecting the same workspace stops its previous listener first, so the old
                // port stops accepting connections.
                if (companionListeners.TryGetValue(workspace, out oldListener)) oldListener.Stop();
                // Port 0 lets the OS choose a free port, and binding to loopback keeps the
                // endpoint local; Start(4) allows a backlog of four pending connections.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start(4);
                companionListeners[workspace] = listener;
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Removing before adding keeps CloseWebCompanion subscribed once, however often
                // the user connects.
                Closed -= CloseWebCompanion;
                Closed += CloseWebCompanion;
                ServeWebCompanion(listener, workspace, proof);
                // Port and proof travel after '#', and browsers do not send the fragment in HTTP
                // requests.
                var url = CompanionOrigin + "/#port=" + port + "&proof=" + proof;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Notify("Complete pairing in your browser. Keep that tab open for calendar updates.");
            }
            catch (Exception)
            {
                // If anything failed, whatever listener is registered for this workspace is
                // stopped and dropped, including one left stopped by the step above.
                TcpListener staleListener;
                if (companionListeners.TryGetValue(workspace, out staleListener))
                {
                    staleListener.Stop();
                    companionListeners.Remove(workspace);
                }
                Notify("Could not open the MM Web connection. Try connecting again.");
            }
        }
        private void CloseWebCompanion(object sender, EventArgs args)
        {
            // Closing the window stops the listeners of every workspace, not just the current one.
            foreach (var listener in companionListeners.Values) listener.Stop();
            companionListeners.Clear();
        }

        private void CompanionRequest(TcpClient client, string workspace, string proof)
        {
            try
            {
                // Timeouts are in milliseconds: three seconds to receive and eight to send.
                client.ReceiveTimeout = 3000;
                client.SendTimeout = 8000;
                using (var stream = client.GetStream())
                {
                    var bytes = new List<byte>();
                    int value;
                    // Headers are read one byte at a time until the blank CRLF CRLF line or 8192
                    // bytes, so no body bytes are consumed and the POST branch can still read them
                    // from the stream.
                    while (bytes.Count < 8192 && (value = stream.ReadByte()) >= 0)
                    {
                        bytes.Add((byte)value);
                        int count = bytes.Count;
                        if (count >= 4 && bytes[count - 4] == 13 && bytes[count - 3] == 10 && bytes[count - 2] == 13 && bytes[count - 1] == 10) break;
                    }
                    var lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines.Skip(1))
                    {
                        int separator = line.IndexOf(':');
                        // A repeated header name, compared case-insensitively, makes Add throw
                        // ArgumentException; the catch at the end then closes the connection
                        // without a reply.
                        if (separator > 0) headers.Add(line.Substring(0, separator), line.Substring(separator + 1).Trim());
                    }
                    string origin;
                    string host;
                    if (!headers.TryGetValue("Origin", out origin) || origin != CompanionOrigin ||
                        !headers.TryGetValue("Host", out host) || host != client.Client.LocalEndPoint.ToString()) return;
                    // Anything not matched below, including a wrong or missing token, is answered
                    // 403 with an empty JSON object.
                    string status = "403 Forbidden", response = "{}";
                    // A preview path carries a 32-hex-digit segment and then a 64-hex-digit
                    // segment, which are passed on to WebPreview.Create.
                    var preview = System.Text.RegularExpressions.Regex.Match(lines[0], @"^(GET|OPTIONS) /preview/([a-f0-9]{32})/([a-f0-9]{64}) HTTP/1\.1$");
                    byte[] media = null;
                    string authorization;
                    // Preflight OPTIONS requests get 200 without a token, because browsers do not
                    // send Authorization on a preflight.
                    if (lines[0] == "OPTIONS /snapshot HTTP/1.1" || lines[0] == "OPTIONS /post HTTP/1.1" || (preview.Success && preview.Groups[1].Value == "OPTIONS"))
                        status = "200 OK";
                    else if (preview.Success &&
                        headers.TryGetValue("Authorization", out authorization) && authorization == "Bearer " + proof)
                    {
                        // The preview is awaited synchronously on this connection's thread, and a
                        // throw or a null result becomes 404.
                        try { media = WebPreview.Create(workspace, preview.Groups[2].Value, preview.Groups[3].Value).GetAwaiter().GetResult(); }
                        catch (Exception) { media = null; }
                        status = media != null ? "200 OK" : "404 Not Found";
                    }
                    else if (lines[0] == "POST /post HTTP/1.1" &&
                        headers.TryGetValue("Authorization", out authorization) && authorization == "Bearer " + proof)
                    {
                        string rawLength;
                        int length;
                        // A POST must declare a Content-Length from 1 to 8192, or the connection
                        // is dropped with no response.
                        if (!headers.TryGetValue("Content-Length", out rawLength) || !int.TryParse(rawLength, out length) || length < 1 || length > 8192) return;
                        var requestBody = new byte[length];
                        int received = 0;
                        // Read may return fewer bytes than asked, so it loops, and a return of 0
                        // means the peer closed early, which ends the request.
                        while (received < length)
                        {
                            int count = stream.Read(requestBody, received, length - received);
                            if (count == 0) return;
                            received += count;
                        }
                        response = WebPostResult(workspace, Encoding.UTF8.GetString(requestBody));
                        status = "200 OK";
                    }
                    else if (lines[0] == "GET /snapshot HTTP/1.1" && headers.TryGetValue("Authorization", out authorization) && authorization == "Bearer " + proof)
                    {
                        // A failed snapshot build becomes 503 with an empty JSON body.
                        try { response = CompanionSnapshot(workspace); status = "200 OK"; }
                        catch (Exception) { status = "503 Service Unavailable"; }
                    }
                    // Preview media takes precedence over the JSON response as the body.
                    var body = media ?? Encoding.UTF8.GetBytes(response);
                    // The CORS headers go out on every response, including 403s, and
                    // Content-Length is the byte count of the body chosen above.
                    var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" +
                        "Access-Control-Allow-Origin: " + CompanionOrigin + "\r\n" +
                        "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                        "Access-Control-Allow-Headers: Authorization, Content-Type\r\n" +
                        "Access-Control-Allow-Private-Network: true\r\nCache-Control: no-store\r\nContent-Type: application/json\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    // For media, the content type is swapped by text replacement in the already
                    // built header, whose Content-Length already counts the media bytes.
                    if (media != null)
                        header = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(header).Replace("application/json", "video/mp4"));
                    stream.Write(header, 0, header.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (System.IO.IOException) { }
            catch (System.Net.Sockets.SocketException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Returns a cached preview frame as a JPEG data URI whose longest side is at most 144
        /// pixels, or null; it never renders a frame itself. The cache key is the SHA-256 hex of
        /// "v1|" plus workspace, hash (or path), write time and size, so changing the file points
        /// to a new key. For example, 1920x1080 gives scale 0.075 and a 144x81 thumbnail, while
        /// smaller images keep their size. A missing video file makes Length throw
        /// FileNotFoundException, which the IOException catch turns into null.
        /// </summary>
        private static string WebThumb(Video video)
        {
            try
            {
                var file = new FileInfo(video.Path);
                var frameKey = video.WorkspaceId + "|" + (video.Hash ?? video.Path) + "|" + file.LastWriteTimeUtc.Ticks + "|" + file.Length;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    frameKey = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("v1|" + frameKey))).Replace("-", "");
                var framePath = Path.Combine(Store.DataDirectory, "preview-frames", frameKey + ".png");
                if (!File.Exists(framePath)) return null;
                using (var image = System.Drawing.Image.FromFile(framePath))
                {
                    var scale = Math.Min(1.0, 144.0 / Math.Max(image.Width, image.Height));
                    using (var thumb = new System.Drawing.Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                    using (var stream = new MemoryStream())
                    {
                        thumb.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                        return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
                    }
                }
            }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (OutOfMemoryException) { return null; }
        }

        /// <summary>
        /// Builds the JSON served for GET /snapshot: videos newest first with thumbnails and
        /// coverage, calendar cards from the workspace schedule plus local plans, publish
        /// destinations, and issues. Single throws unless exactly one workspace has this id, which
        /// the caller reports as 503.
        /// </summary>
        internal static string CompanionSnapshot(string workspace)
        {
            var a = Store.Load();
            var selected = a.Workspaces.Single(w => w.Id == workspace);
            var videos = a.Videos.Where(v => v.WorkspaceId == workspace).OrderByDescending(v => v.ModifiedUtc).ToList();
            var zone = TimeZoneInfo.FindSystemTimeZoneById(a.SettingsFor(workspace).TimeZoneId);
            var schedule = WorkspaceScheduleReader.Read(workspace, zone.Id);
            var coverageByVideo = new InboxCoverageCacheReader(Store.DataDirectory)
                .ReadForDisplay(a, workspace, new[] { "YouTube", "Instagram", "Facebook", "TikTok" })
                .ToDictionary(c => c.VideoId);
            var rows = videos.Select(v => new {
                id = v.Id, hash = v.Hash, title = v.Title, caption = StudioCaption(v),
                modified = v.ModifiedUtc.ToString("o"), thumb = WebThumb(v), aiGenerated = v.AiGenerated, version = WebVideoVersion(v),
                coverage = coverageByVideo.ContainsKey(v.Id) ? CompanionCoverageObject(coverageByVideo[v.Id]) : null
            }).ToArray();
            var chips = new List<object>();
            var aliases = CalendarDuplicateObservations.FromCache(workspace, schedule.Items);
            var earlier = CalendarEarlierObservations.FromCache(workspace, schedule.Items);
            var entries = new List<MasterEntry>();
            // Undated items, duplicate observations and items already kept as an earlier time are left out.
            foreach (var item in schedule.Items.Where(i => i.ScheduledUtc.HasValue && !aliases.Contains(i) && !earlier.ContainsKey(i)
                && !i.HiddenFromCalendar && i.Status != "Cancelled" && i.Status != "Deleted"))
            {
                // Items the app scheduled itself are grouped by their observation key, and all
                // others by a source group derived from platform, remote id and permalink.
                var group = item.Provenance != "app-job"
                    ? CalendarRemoteIdentity.SourceGroup(item.Platform, item.RemoteId, item.Permalink, candidateId =>
                        NativeMediaGroups.Lookup(workspace, item.Platform, item.AccountId, candidateId, item.ObservationKey))
                    : item.ObservationKey;
                entries.Add(new MasterEntry
                {
                    WorkspaceId = workspace,
                    Group = group,
                    Title = item.Title, Status = item.Status, Platform = item.Platform, Utc = item.ScheduledUtc,
                    RemoteId = item.RemoteId, AccountId = item.AccountId, ObservationKey = item.ObservationKey, Verified = item.Verified
                });
            }

            GroupMasterDisplayCards(entries, videos);
            foreach (var entry in entries)
            {
                var label = OverviewBadgeReport.Normalize(entry.Title);
                // Titles are compared after normalization; Take(2) is enough to tell a unique
                // match from an ambiguous one, and an empty label matches nothing.
                var matches = videos.Where(v => label.Length > 0 && OverviewBadgeReport.Normalize(v.Title) == label).Take(2).ToList();
                if (matches.Count == 1)
                {
                    var stableGroup = "source-sha256:" + matches[0].Hash;
                    // A unique match gives the entry the stable "source-sha256:" group and the
                    // video's own title, but only if the entry has no group yet or already has
                    // that one.
                    if (entry.Group == null || entry.Group == stableGroup)
                    {
                        entry.Group = stableGroup;
                        entry.Title = matches[0].Title;
                    }
                }
            }
            // Output chips reuse MasterEntry, with Group carrying the card key passed as the third
            // argument.
            var add = new Action<DateTime, string, string, string, string>((time, title, age, platform, status) => {
                chips.Add(new MasterEntry { WorkspaceId = workspace, Title = title, Status = status, Platform = platform, Utc = time, Group = age });
            });
            int otherIndex = 0;
            foreach (var entry in entries.OrderBy(r => r.Utc))
            {
                // A Scheduled entry that is not verified shows as "Check time", and a null status
                // shows as "Needs verification".
                var status = entry.Status == "Scheduled" && !entry.Verified ? "Check time" : entry.Status;
                // Entries still without a group get "item:1", "item:2" and so on in time order, so
                // each stays a separate card.
                add(entry.Utc.Value, entry.Title, entry.Group ?? ("item:" + (++otherIndex)), entry.Platform, status ?? "Needs verification");
            }
            foreach (var p in a.Posts.Where(p => p.WorkspaceId == workspace))
            {
                var video = videos.FirstOrDefault(v => v.Id == p.VideoId);
                // Local plans are keyed "plan:" plus the video id; a release time that cannot be
                // converted becomes an issue instead of failing the whole snapshot.
                try { add(Engine.ToUtc(p.LocalTime, p.TimeZoneId), video == null ? "Local plan" : video.Title, "plan:" + p.VideoId, p.Platform, "Local plan · " + p.Status); }
                catch (ArgumentException) { schedule.Issues.Add("A local plan has an invalid release time."); }
            }
            // The limit is raised to 8 MB because every video row can carry an inline base64
            // thumbnail.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            // The placeholder creator name "Creator" is replaced by the workspace name, "today" is
            // taken in the workspace's time zone, and duplicate issues are removed.
            return serializer.Serialize(new {
                workspace, creator = schedule.CreatorName == "Creator" ? selected.Name : schedule.CreatorName,
                timeZone = zone.StandardName,
                commandSchema = 2, destinations = WebDestinations(workspace),
                today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).ToString("yyyy-MM-dd"), videos = rows,
                entries = chips, issues = schedule.Issues.Distinct().ToArray()
            });
        }

        /// <summary>
        /// The version is a hash of these fields serialized together, so any change to hash,
        /// length, title, caption, tags or the AI flag yields a new value.
        /// </summary>
        private static string WebVideoVersion(Video video)
        {
            return UnifiedScheduleCorrection.Hash(new JavaScriptSerializer().Serialize(new object[] {
                video.Hash, video.Length, video.Title, StudioCaption(video), video.SeoTags, video.AiGenerated}));
        }
        private static MetaConnectionClient WebMeta(string workspace)
        {
            // A config saved for the workspace is preferred over the bundled one; with neither,
            // there is no Meta client and no Meta destinations.
            var config = MetaConnectionSettings.LoadConfig(workspace) ?? ProductConnections.Bundled.Meta;
            return config == null ? null : new MetaConnectionClient(config,
                System.IO.Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false);
        }
        private static TikTokConnectionClient WebTikTok(string workspace)
        {
            // TikTok always gets a client, with its broker origin loaded from the workspace's
            // settings.
            var config = new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) };
            return new TikTokConnectionClient(config,
                System.IO.Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
        }
        /// <summary>
        /// Lists the accounts this workspace can publish to. Each platform is checked in its own
        /// try, so an InvalidOperationException from one still keeps the others; blank ids are
        /// skipped and a null label falls back to the platform name.
        /// </summary>
        private static List<WebDestination> WebDestinations(string workspace)
        {
            var destinations = new List<WebDestination>();
            var add = new Action<string, string, string>((platform, id, label) => {
                if (!string.IsNullOrWhiteSpace(id)) destinations.Add(new WebDestination { platform = platform, id = id, label = label ?? platform });
            });
            try
            {
                var youTube = AccountConnections.GetIdentity(workspace, "YouTube");
                // The YouTube identity counts only if it belongs to this workspace and YouTube
                // scheduling is allowed for it.
                if (youTube != null && youTube.WorkspaceId == workspace && AccountConnections.CanScheduleYouTube(workspace))
                    add("YouTube", youTube.ChannelId, youTube.DisplayName);
            }
            catch (InvalidOperationException) { }
            try
            {
                var meta = WebMeta(workspace);
                var identity = meta?.GetIdentity(workspace);
                if (identity != null)
                {
                    // Facebook and Instagram are each checked for their own publishing permission,
                    // so either one can appear without the other.
                    if (meta.HasPublishingPermission(workspace)) add("Facebook", identity.PageId, identity.PageName);
                    if (meta.InstagramPublishingAllowed(workspace)) add("Instagram", identity.InstagramId, identity.InstagramUsername);
                }
            }
            catch (InvalidOperationException) { }
            try
            {
                var tikTok = WebTikTok(workspace);
                var identity = tikTok.GetIdentity(workspace);
                if (identity != null && tikTok.HasPublishingGrant(workspace)) add("TikTok", identity.OpenId, identity.DisplayName);
            }
            catch (InvalidOperationException) { }
            return destinations;
        }
        private static void WebRequire(bool ok, string reason)
        {
            // The reason becomes the message of a WebReviewException, which WebPostResult returns
            // to the browser.
            if (!ok) throw new WebReviewException(reason);
        }
        /// <summary>
        /// Turns a POST body into a JSON object with a status and a reason. A WebReviewException
        /// gives "Needs attention" with its message; any other failure, a body that does not
        /// deserialize included, gives "Check delivery" with a fixed reason; on success the reason
        /// is empty.
        /// </summary>
        private string WebPostResult(string workspace, string body)
        {
            var serializer = new JavaScriptSerializer();
            string status, reason = "";
            try
            {
                var q = serializer.Deserialize<WebIntent>(body);
                status = ExecuteWebPost(workspace, q).GetAwaiter().GetResult();
            }
            catch (WebReviewException exception)
            {
                status = "Needs attention";
                reason = exception.Message;
            }
            catch (Exception)
            {
                status = "Check delivery";
                reason = "Check the destination and its saved operation in MM before retrying.";
            }
            return serializer.Serialize(new { status, reason });
        }

        /// <summary>
        /// Records the step to review and shows the Overview page without changing the saved setup
        /// step.
        /// </summary>
        internal void ReviewSetupGuide(int step)
        {
            setupReviewStep = step;
            ShowPage("Overview");
        }
        private void ResumeCreatorSetup()
        {
            state.Settings.SetupPaused = false;
            int next = state.Settings.SetupStep;
            // A saved step outside 1 to SetupSteps.Length restarts the guide at step 1.
            if (next < 1 || next > SetupSteps.Length) next = 1;
            GoToSetupStep(next);
        }
        /// <summary>
        /// The step is saved before the Overview page is shown.
        /// </summary>
        private void GoToSetupStep(int step) { state.Settings.SetupStep = step; Save(); ShowPage("Overview"); }

    }
}
