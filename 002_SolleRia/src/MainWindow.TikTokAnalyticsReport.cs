/*
 * Drives a WebView2 browser through TikTok Studio analytics to capture an exported archive and
 * turn its single CSV into a period report. It also lists Studio read statuses for the planner
 * calendar. ReadTikTokPeriodReportAsync navigates, redirects the download into a temp zip, and
 * polls an injected script through ReadStudioDocument with a phase string that moves from owner to
 * export to recheck. When an existing overview is passed in, it reads the viewers page instead and
 * appends the audience cards it collects. CalendarStudioPendingKeys yields either a cached status
 * or a reading notice for each workspace and platform it keeps.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Windows.Threading;
using System.Net.Http;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using System.Security;
using System.Linq;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A null overview selects the Overview export, and a non-null one selects Viewers mode. It
        /// returns null on cancellation, timeout, a different owner, an interrupted download or any
        /// failed archive check.
        /// </summary>
        static async Task<StudioPeriodReport> ReadTikTokPeriodReportAsync(CoreWebView2 core, string script, string owner, int days, Func<bool> active, StudioPeriodReport overview)
        {
            string page = "https://www.tiktok.com/tiktokstudio/analytics" + (overview == null ? "" : "/viewers");
            // __VIEWERS__ is filled once here, while __PHASE__ is filled on every call with a
            // JSON-serialized string.
            var serializer = new JavaScriptSerializer(); script = script.Replace("__VIEWERS__", overview == null ? "false" : "true");
            string path = Path.Combine(Path.GetTempPath(), "mm-analytics-" + Guid.NewGuid().ToString("N") + ".zip");
            string phase = "owner", fileName = null; CoreWebView2DownloadOperation download = null;
            // Keeps the suggested file name for the parsers, sends the download to the temp path,
            // and marks the event handled.
            EventHandler<CoreWebView2DownloadStartingEventArgs> handler = (s, e) =>
            {
                download = e.DownloadOperation;
                fileName = Path.GetFileName(e.ResultFilePath);
                e.ResultFilePath = path; e.Handled = true;
            };
            core.DownloadStarting += handler;
            try
            {
                core.Navigate(page);
                // The Overview read gets 85 seconds and the Viewers read 24.
                var deadline = DateTime.UtcNow.AddSeconds(overview == null ? 85 : 24);
                while (active() && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(300);
                    if (!active()) return null;
                    // While a download is running the loop only waits. Completion switches to
                    // recheck, so ownership is verified again before the archive is opened.
                    if (download != null)
                    {
                        if (download.State == CoreWebView2DownloadState.Interrupted) return null;
                        if (download.State != CoreWebView2DownloadState.Completed) continue;
                        phase = "recheck";
                    }
                    string owned = serializer.Deserialize<string>(await ReadStudioDocument(core, script.Replace("__PHASE__", serializer.Serialize(phase))));
                    if (owned == "different-owner") return null;
                    if (owned != "verified") continue;
                    // The first verified answer only advances to the export phase for the next
                    // poll.
                    if (phase == "owner") { phase = "export"; continue; }
                    // In the export phase, a verified answer with no completed download ends the
                    // read. The archive is capped at 1 MiB.
                    if (phase != "recheck" || !File.Exists(path) || new FileInfo(path).Length > 1048576) return null;
                    using (var archive = System.IO.Compression.ZipFile.OpenRead(path))
                    {
                        // Exactly one entry is accepted, with the expected CSV name and at most
                        // 256 KiB uncompressed.
                        if (archive.Entries.Count != 1) return null;
                        var entry = archive.Entries[0];
                        if (entry.Name != (overview == null ? "Overview.csv" : "Viewers.csv") || entry.Length > 262144) return null;
                        using (var reader = new StreamReader(entry.Open()))
                        {
                            var csv = reader.ReadToEnd();
                            if (overview == null) return ParseTikTokOverview(csv, fileName, owner, days, DateTime.UtcNow);
                            // Tries dismiss-profile up to 10 times, 150 ms apart, and continues
                            // even if it never answers ready.
                            for (int attempt = 0; attempt < 10 && active(); attempt++)
                            {
                                var selected = serializer.Deserialize<string>(await ReadStudioDocument(core, script.Replace("__PHASE__", serializer.Serialize("dismiss-profile"))));
                                if (selected == "ready") break;
                                await Task.Delay(150);
                            }
                            var breakdowns = new List<StudioAudienceBreakdown>();
                            // Up to 12 polls, 250 ms apart. Only a JSON array replaces the list,
                            // and three breakdowns end the wait early.
                            for (int attempt = 0; attempt < 12 && active(); attempt++)
                            {
                                var cards = await ReadStudioDocument(core, script.Replace("__PHASE__", serializer.Serialize("cards")));
                                if (cards.StartsWith("[", StringComparison.Ordinal))
                                    breakdowns = serializer.Deserialize<List<StudioAudienceBreakdown>>(cards);
                                if (breakdowns.Count == 3) break;
                                await Task.Delay(250);
                            }
                            // The overview is returned either way, but it gets the breakdowns only
                            // if the viewer dates were set.
                            if (active() && SetTikTokViewerDates(csv, fileName, owner, days, DateTime.UtcNow, breakdowns)) overview.Breakdowns.AddRange(breakdowns);
                            return overview;
                        }
                    }
                }
                return null;
            }
            finally
            {
                // Runs on every exit path. An unfinished download is cancelled, and a temp file
                // that cannot be deleted is ignored.
                core.DownloadStarting -= handler;
                if (download != null && download.State == CoreWebView2DownloadState.InProgress) download.Cancel();
                try { if (File.Exists(path)) File.Delete(path); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        IEnumerable<string> CalendarStudioPendingKeys()
        {
            foreach (string workspace in PlannerWorkspaces())
                foreach (string platform in StudioCalendarCache.Platforms)
                {
                    if (page == "Master Calendar" && masterPlatform != "All platforms" && masterPlatform != platform) continue;
                    long generation = StudioCalendarCache.Generation(workspace, platform);
                    DateTime start, end; PlannerRange(out start, out end);
                    // Generation 0 skips the cached status, which is also keyed by the planner
                    // range ticks.
                    string lacking = workspace + "|" + platform + "|" + generation;
                    if (generation != 0 && studioReadStatus.TryGetValue(lacking + "|" + start.Ticks + "|" + end.Ticks, out string status))
                    {
                        yield return status; continue;
                    }
                    if (!activeStudioReads.Contains(lacking)) continue;
                    yield return "Reading " + platform + " Studio…";
                }
        }
        /// <summary>
        /// That one COM error becomes the JSON text null, which callers deserialize to null and
        /// treat as not ready.
        /// </summary>
        internal static async Task<string> ReadStudioDocument(CoreWebView2 core, string script)
        {
            try { return await core.ExecuteScriptAsync(script); }
            catch (COMException error) when (error.HResult == unchecked((int)0x8007139F)) { return "null"; }
        }
    }
}
