using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    /// <summary>
    /// Reads the exact time of TikTok posts that the Studio content list shows with a day only.
    /// Each post's own page is opened in a second hidden browser of the Studio environment and
    /// read by the embedded detail script. Posts whose time could not be read are counted.
    /// </summary>
    internal sealed class TikTokStudioCalendarDetails : IDisposable
    {
        readonly CoreWebView2Environment environment;
        // Times already read, by post id, so later pages of the same read do not open them again.
        readonly Dictionary<string, string> times = new Dictionary<string, string>();
        readonly HashSet<string> unverified = new HashSet<string>();
        NativeWindow host;
        CoreWebView2Controller controller;
        string script;

        internal TikTokStudioCalendarDetails(CoreWebView2Environment environment) { this.environment = environment; }

        internal int UnverifiedCount { get { return unverified.Count; } }

        /// <summary>
        /// Sets row.utc for owner's rows without one whose day lies in start..end. It stops as soon
        /// as active answers false.
        /// </summary>
        internal async Task Resolve(List<StudioCalendarRow> rows, string owner, DateTime start, DateTime end, Func<bool> active)
        {
            foreach (var row in rows)
            {
                if (!active()) return;
                DateTime day;
                if (!string.IsNullOrWhiteSpace(row.utc) || string.IsNullOrWhiteSpace(row.remoteId)) continue;
                if (!DateTime.TryParseExact(row.date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) || day < start.Date || day > end.Date) continue;
                string utc;
                if (!times.TryGetValue(row.remoteId, out utc))
                {
                    utc = await ReadTime(owner, row.remoteId, active);
                    if (utc != null) times[row.remoteId] = utc;
                }
                if (utc == null) { unverified.Add(row.remoteId); continue; }
                unverified.Remove(row.remoteId);
                row.utc = utc;
            }
        }

        /// <summary>
        /// Opens the post's page and polls the detail script every 500 ms for about 15 s. The
        /// script answers the post's time as an ISO string with its offset, or null while the page
        /// does not show it.
        /// </summary>
        async Task<string> ReadTime(string owner, string remoteId, Func<bool> active)
        {
            if (controller == null)
            {
                script = MainWindow.StudioScript("TikTokStudioCalendarDetail.js");
                host = new NativeWindow();
                controller = await MainWindow.OffscreenStudioController(environment, host, 1200, 900);
            }
            var serializer = new JavaScriptSerializer();
            var page = "https://www.tiktok.com/@" + Uri.EscapeDataString(owner.TrimStart('@')) + "/video/" + Uri.EscapeDataString(remoteId);
            controller.CoreWebView2.Navigate(page);
            var read = script.Replace("__VIDEO__", serializer.Serialize(remoteId));
            for (int attempt = 0; attempt < 30 && active(); attempt++)
            {
                await Task.Delay(500);
                // A page that is still navigating answers null, so the next attempt reads again.
                string answer = serializer.Deserialize<string>(await MainWindow.ReadStudioDocument(controller.CoreWebView2, read));
                DateTimeOffset time;
                if (DateTimeOffset.TryParse(answer, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time))
                    return time.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
            }
            return null;
        }

        public void Dispose()
        {
            if (controller != null) controller.Close();
            if (host != null) host.DestroyHandle();
            controller = null; host = null;
        }
    }
}
