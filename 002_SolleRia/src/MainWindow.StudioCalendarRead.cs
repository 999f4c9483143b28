/*
 * Reads a signed-in YouTube or TikTok Studio content list in a hidden WebView2 and turns its rows
 * into cached schedule items for one planner range. OffscreenStudioController builds a locked-down
 * controller on a native window that is never shown. ReadStudioCalendar drives that controller: it
 * runs an embedded snapshot script until two runs match, loads more rows with a second script or
 * by navigating to a following list URL, and then saves the items and writes a range status. The
 * read stops early if the window unloads, the cache generation changes, or the visible planner
 * range or workspaces change. The finally block releases the controller, the host handle and the
 * activeStudioReads entry on every exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A muted browser of the Studio environment in host, a NativeWindow that is never shown,
        /// so it stays off screen. Permissions, popups, host objects and web messages are all
        /// refused, so the Studio page cannot reach the app.
        /// </summary>
        internal static async Task<CoreWebView2Controller> OffscreenStudioController(CoreWebView2Environment environment, NativeWindow host, int width, int height)
        {
            // The controller needs a parent window handle.
            host.CreateHandle(new CreateParams());
            // The controller is parented to the handle created just above, so CreateHandle must
            // come first.
            var controller = await environment.CreateCoreWebView2ControllerAsync(host.Handle);
            // The page lays out at the caller's size (1500 by 950 for calendar reads), even though
            // nothing is displayed.
            controller.Bounds = new System.Drawing.Rectangle(0, 0, width, height);
            var core = controller.CoreWebView2;
            core.IsMuted = true;
            core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            // Setting Handled without supplying a NewWindow makes WebView2 drop the popup instead
            // of opening a window.
            core.NewWindowRequested += (s, e) => e.Handled = true;
            return controller;
        }

        /// <summary>
        /// The generation value ties this read to one cache generation: a newer generation makes
        /// the read stop quietly. The key value is removed from activeStudioReads when the read
        /// ends. The rangeKey value indexes studioReadAt and studioReadStatus. When
        /// libraryInventory is set, TikTok dates are looked up further back, paging has no cap, and
        /// reaching the range start does not end the read.
        /// </summary>
        async Task ReadStudioCalendar(string workspace, string platform, long generation,
            string key, string rangeKey, DateTime start, DateTime end, bool libraryInventory)
        {
            CoreWebView2Controller controller = null;
            string details = "opening Studio";
            TikTokStudioCalendarDetails tiktokDetails = null;
            // The helper objects are created only for their own platform, so any other platform
            // string gets neither.
            YouTubeStudioPublicationTimes youTubeTimes = platform == "YouTube" ? new YouTubeStudioPublicationTimes() : null;
            NativeWindow host = null;
            try
            {
                var environment = await StudioEnvironmentAsync(workspace, platform);
                if (platform == "TikTok") tiktokDetails = new TikTokStudioCalendarDetails(environment);
                host = new NativeWindow();
                controller = await OffscreenStudioController(environment, host, 1500, 950);
                // Visibility is turned on even though the host window is never shown.
                controller.IsVisible = true;
                var core = controller.CoreWebView2;
                var opened = new HashSet<string>();
                var first = platform == "YouTube" ? "https://studio.youtube.com/" : "https://www.tiktok.com/tiktokstudio/content";
                opened.Add(first);
                core.Navigate(first);
                string snapshot;
                // Both scripts are embedded resources named by platform. If a resource is missing,
                // the null stream makes StreamReader throw, and the catch below reports that error
                // in the status.
                using (var s = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight." + platform + "StudioCalendar.js"))) snapshot = s.ReadToEnd();
                string next;
                using (var s = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight." + platform + "StudioCalendarNext.js"))) next = s.ReadToEnd();
                // lastSnapshot holds the previous JSON for the stability check. lastFinalSnapshot
                // holds a URL that is still loading. lastNext holds the fingerprint that was
                // current when the next-page script ran.
                string lastSnapshot = null, reason = null, lastFinalSnapshot = null, lastNext = null;
                // The owner is seeded from the cached rows. If the cache holds two distinct
                // accounts, SingleOrDefault throws and the read fails; if the cache is empty, the
                // owner starts as null.
                var owner = StudioCalendarCache.Read(workspace, platform).Select(r => r.AccountId).Distinct().SingleOrDefault();
                var seen = new HashSet<string>(); var unread = false;
                var complete = false;
                // Items are keyed by remote id, so repeated or overlapping snapshots overwrite an
                // item instead of duplicating it.
                var known = new Dictionary<string, WorkspaceScheduleItem>();
                var serializer = new JavaScriptSerializer();
                bool enriched = false;
                // Each pass waits 500 ms, so a read normally stops after about 35 seconds;
                // inventory reads reset the counter on each page they load.
                for (int passes = 0; passes < 70; passes++)
                {
                    await Task.Delay(500);
                    // Stops with no status change, because a newer generation or a closed window
                    // means this result is no longer wanted.
                    if (!IsLoaded || generation != StudioCalendarCache.Generation(workspace, platform)) return;
                    PlannerRange(out var visibleStart, out var visibleEnd);
                    if (start != visibleStart || end != visibleEnd || !PlannerWorkspaces().Contains(workspace))
                    {
                        studioReadAt.Remove(rangeKey);
                        studioReadStatus.Remove(rangeKey);
                        return;
                    }
                    // After a navigation, passes are skipped until the page's path matches the
                    // requested URL's path.
                    if (lastFinalSnapshot != null && (!Uri.IsWellFormedUriString(core.Source, UriKind.Absolute) || new Uri(core.Source).AbsolutePath != new Uri(lastFinalSnapshot).AbsolutePath)) continue;
                    lastFinalSnapshot = null;
                    details = "reading the content list";
                    string csv = await ReadStudioDocument(core, snapshot);
                    var result = serializer.Deserialize<StudioCalendarResult>(csv);
                    if (result == null) continue;
                    if (result.signedOut)
                    {
                        ClearStudioConfirmation(workspace, platform);
                        throw new InvalidOperationException("Sign in again in Accounts.");
                    }
                    reason = result.reason;
                    unread |= result.unread;
                    // After the next-page script runs, passes are skipped until the fingerprint
                    // changes and rows are present again.
                    if (lastNext != null && (lastNext == result.fingerprint || result.rows == null)) continue;
                    if (result.rows != null) lastNext = null;
                    // Rows are used only when two consecutive snapshots are identical. The first
                    // pass records the snapshot and the next matching pass goes on, so this takes
                    // at least one second.
                    if (csv != lastSnapshot)
                    {
                        lastSnapshot = csv;
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(result.owner))
                    {
                        // A different owner partway through the read aborts it, so rows from two
                        // accounts are never merged.
                        if (owner != null && owner != result.owner) throw new InvalidOperationException("Studio switched accounts during the read.");
                        owner = result.owner;
                        CreatorPhotoCache.SaveStudioPhoto(workspace, platform, generation, owner, result.ownerPhoto);
                        // The sidebar avatar is replaced only while it still shows its TextBlock
                        // placeholder, and only when the cache holds this exact photo.
                        if (workspace == Wid && sidebarCreatorId == workspace && sidebarCreatorAvatar != null && sidebarCreatorAvatar.Child is TextBlock &&
                            !string.IsNullOrEmpty(result.ownerPhoto))
                        {
                            var cached = CreatorPhotoCache.StudioPhoto(workspace);
                            if (cached == result.ownerPhoto) LoadCreatorPhoto(sidebarCreatorAvatar, workspace, new Uri(cached));
                        }
                    }
                    // YouTube rows need a fingerprint before they are used, while TikTok rows need
                    // only rows and an owner.
                    if (result.rows != null && !string.IsNullOrWhiteSpace(result.owner) && (platform != "YouTube" || result.fingerprint != null))
                    {
                        details = "reading post dates";
                        if (tiktokDetails != null)
                        {
                            // Inventory reads look 84 days (12 weeks) before the range start.
                            var detailStart = libraryInventory ? start.AddDays(-84) : start;
                            // The callback lets Resolve check whether the read is still current
                            // between its own steps.
                            await tiktokDetails.Resolve(result.rows, owner, detailStart, end, () => IsLoaded && generation == StudioCalendarCache.Generation(workspace, platform));
                        }
                        if (youTubeTimes != null)
                        {
                            var scheduleZone = TimeZoneInfo.FindSystemTimeZoneById(page == "Master Calendar" ? state.Settings.TimeZoneId : state.SettingsFor(workspace).TimeZoneId);
                            await youTubeTimes.Resolve(result.rows, owner, start, end, scheduleZone);
                            if (!IsLoaded || generation != StudioCalendarCache.Generation(workspace, platform)) return;
                        }
                        foreach (var r in result.rows)
                        {
                            // Rows without an id or a title, and rows with any status other than
                            // Published or Scheduled, are dropped.
                            if (string.IsNullOrWhiteSpace(r.remoteId) || string.IsNullOrWhiteSpace(r.title) || (r.status != "Published" && r.status != "Scheduled")) continue;
                            // The exact time comes from the round-trip UTC text. When that text
                            // does not parse, the row survives only if its date text yields a day.
                            DateTime? scheduled = DateTimeOffset.TryParse(r.utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var exactTime)
                                ? exactTime.UtcDateTime : (DateTime?)null;
                            if (!scheduled.HasValue && !StudioCalendarCache.Day("studio-calendar", r.date).HasValue) continue;
                            known[r.remoteId] = new WorkspaceScheduleItem
                            {
                                WorkspaceId = workspace,
                                Platform = platform,
                                AccountId = owner,
                                RemoteId = r.remoteId,
                                StudioCoverUrl = r.coverUrl,
                                StudioViews = r.views,
                                StudioLikes = r.likes,
                                StudioComments = r.comments,
                                Title = r.title,
                                Permalink = r.url,
                                Status = r.status,
                                ScheduledUtc = scheduled,
                                ObservedDateText = r.date,
                                StudioClock = r.clock,
                                Provenance = "studio-calendar",
                                Partial = true,
                                ObservedUtc = DateTime.UtcNow
                            };
                        }
                        enriched = true;
                    }
                    // The range start counts as reached once the list's oldest date is earlier
                    // than the range start, for example an oldest row on the 8th for a range that
                    // starts on the 10th.
                    bool reachedStart = !libraryInventory && DateTime.TryParseExact(result.oldestDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var oldest) && oldest.Date < start.Date;
                    // Loads more rows only when the page reports more, the start is not yet
                    // reached, and the fingerprint is non-empty and new. Outside inventory reads,
                    // the number of loads is capped at 12.
                    if (result.more && !reachedStart && !string.IsNullOrEmpty(result.fingerprint) && (libraryInventory || seen.Count < 12) && seen.Add(result.fingerprint))
                    {
                        // Placeholders are replaced with JSON-serialized values, so quotes in the
                        // owner or fingerprint stay valid inside the script.
                        string load = next.Replace("__OWNER__", serializer.Serialize(owner)).Replace("__FINGERPRINT__", serializer.Serialize(result.fingerprint));
                        string added = await ReadStudioDocument(core, load);
                        // Only the literal result "true" counts as loaded; any other result falls
                        // through to URL paging.
                        if (added == "true")
                        {
                            lastNext = result.fingerprint;
                            lastSnapshot = null;
                            if (libraryInventory) passes = 0;
                            continue;
                        }
                    }
                    // Following a list URL resets the snapshot state, so the new page must again
                    // settle and produce two matching snapshots.
                    if (StudioListUrl(platform, result.nextUrl) && opened.Count < 8 && opened.Add(result.nextUrl))
                    {
                        lastFinalSnapshot = result.nextUrl;
                        core.Navigate(result.nextUrl);
                        lastNext = result.fingerprint;
                        lastSnapshot = null;
                    }
                    else if (enriched && result.rows != null)
                    {
                        // The read is complete only when no more pages remain (or the range start
                        // was reached) and no snapshot reported unread content.
                        complete = (!result.more || reachedStart) && !unread;
                        break;
                    }
                }
                // Ending the passes without any accepted rows reports the page's last reason, or a
                // default message.
                if (!enriched) throw new InvalidOperationException(reason ?? "Studio did not return a readable content list.");
                if (platform == "YouTube")
                {
                    details = "reading scheduled times";
                    // ToDictionary throws if the cache holds two rows with the same remote id for
                    // this owner.
                    var before = StudioCalendarCache.Read(workspace, platform)
                        .Where(r => r.AccountId == owner)
                        .ToDictionary(x => x.RemoteId);
                    // For scheduled items outside the range, the cached time and clock are kept
                    // when the status and date text are unchanged.
                    foreach (var item in known.Values.Where(x => x.Status == "Scheduled").ToList())
                    {
                        var day = StudioCalendarCache.Day(item.Provenance, item.ObservedDateText);
                        if (day >= start && day <= end) continue;
                        if (before.TryGetValue(item.RemoteId, out var previous) && previous.Status == item.Status && previous.ObservedDateText == item.ObservedDateText)
                        {
                            item.ScheduledUtc = previous.ScheduledUtc;
                            item.StudioClock = previous.StudioClock;
                        }
                    }
                    Func<bool> active = () => IsLoaded && generation == StudioCalendarCache.Generation(workspace, platform);
                    try
                    {
                        // A false return or a COM failure keeps the rows but marks the read as
                        // partial.
                        if (!await ReadYouTubeScheduleClocks(core, owner, known.Values, start, end, active)) complete = false;
                    }
                    catch (COMException) { complete = false; }
                    if (active())
                    {
                        // Saves once before the filename lookup, so the schedule is stored even if
                        // that lookup fails. A failed save ends the read with no status.
                        if (!StudioCalendarCache.Save(workspace, platform, generation, owner, known.Values.ToList())) return;
                        details = "reading original upload filenames";
                        try
                        {
                            await ReadStudioOriginalFiles(core, workspace, owner, generation, known.Values, before, start, end, active);
                        }
                        catch (COMException) { }
                    }
                    // Becoming inactive during the YouTube steps clears this range's entries, just
                    // as a range change does.
                    if (!active())
                    {
                        studioReadAt.Remove(rangeKey);
                        studioReadStatus.Remove(rangeKey);
                        return;
                    }
                }
                if (!StudioCalendarCache.Save(workspace, platform, generation, owner, known.Values.ToList())) return;
                var zone = TimeZoneInfo.FindSystemTimeZoneById(page == "Master Calendar" ? state.Settings.TimeZoneId : state.SettingsFor(workspace).TimeZoneId);
                // Counts only the items that the overview would show for this range in the chosen
                // time zone.
                int count = known.Values.Count(r => overview.Display(r, workspace, start, end, zone));
                // TikTok rows whose dates could not be verified also mark the read as partial.
                if (tiktokDetails != null && tiktokDetails.UnverifiedCount > 0) complete = false;
                // The status has the form "Platform Studio · start – end · N visible posts", with
                // " · partial read" added when the read is incomplete.
                studioReadStatus[rangeKey] = platform + " Studio · " + start.ToString("MMM d") + " – " + end.ToString("MMM d") + " · "
                    + count + " visible posts" + (complete ? "" : " · partial read");
                boardEvidenceRows = null;
                if (IsLoaded && workspace == Wid && page == "Analytics") RefreshSignedInStudios(workspace);
                if (IsLoaded && workspace == Wid && (page == "Overview" || page == "Video inbox"))
                    ReloadScheduleViewsFromCache(workspace);
            }
            catch (Exception ex)
            {
                // The stage text in details shows how far the read got before the error.
                studioReadStatus[rangeKey] = platform + " Studio · " + details + " · " + ex.Message;
            }
            finally
            {
                if (tiktokDetails != null) tiktokDetails.Dispose();
                if (controller != null) controller.Close();
                if (host != null) host.DestroyHandle();
                activeStudioReads.Remove(key);
                // The redraw is skipped while busy is set or when the planner calendar is not
                // showing.
                if (IsLoaded && !busy && OnPlannerCalendar()) Render();
            }
        }
    }
}
