/*
 * Exports analytics period reports for Facebook, Instagram and TikTok by driving an embedded
 * WebView2 browser through WithStudioReportBrowser and evaluating JavaScript loaded from embedded
 * resources against the studio pages. Both methods accept only 7, 28 or 90 days and return an
 * empty list when a precondition fails or the active callback turns false. The Meta path settles
 * on one numeric page id, polls each platform's results page for a report, then polls the people
 * page for audience breakdowns. A change in the Facebook calendar cache generation during that
 * work discards everything gathered so far.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using QRCoder;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using WebClient = System.Net.WebClient;
using CheckBox = System.Windows.Controls.CheckBox;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async Task<List<StudioPeriodReport>> MetaExport(string workspace, int days, Func<bool> active)
        {
            var reports = new List<StudioPeriodReport>();
            if (!active() || (days != 7 && days != 28 && days != 90) ||
                StudioConfirmation(workspace, "Facebook") == null) return reports;
            List<WorkspaceScheduleItem> rows = EmbeddedPlannerCache.SignedInRows(workspace);
            // Facebook rows contribute their account id and other rows their planner page id;
            // Take(2) is enough to tell a single candidate from several.
            List<string> pages = rows.Select(row => row.Platform == "Facebook" ? row.AccountId : row.PlannerPageId)
                .Where(id => !string.IsNullOrEmpty(id)).Distinct().Take(2).ToList();
            // A confirmed page wins; otherwise a candidate is used only when exactly one exists,
            // so two distinct ids give null.
            string pageId = StudioConfirmedFacebookPage(workspace) ?? (pages.Count == 1 ? pages[0] : null);
            // A null id becomes an empty string, which fails the 10 to 30 digit pattern and ends
            // the export.
            if (!Regex.IsMatch(pageId ?? "", @"^[0-9]{10,30}$")) return reports;
            // Instagram accounts linked to the chosen page; Take(2) again only separates none, one
            // and many.
            List<string> linkedInstagram = rows
                .Where(row => row.Platform == "Instagram" && row.PlannerPageId == pageId)
                .Select(row => row.AccountId)
                .Where(id => !string.IsNullOrEmpty(id)).Distinct().Take(2).ToList();
            // Snapshot taken before browsing; every later check compares against it.
            var generation = StudioCalendarCache.Generation(workspace, "Facebook");

            return await WithStudioReportBrowser(workspace, "Facebook", async core =>
            {
                var runScript = new JavaScriptSerializer();
                string tableScript;
                using (var tablesReader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.MetaStudioAudience.js")))
                    tableScript = tablesReader.ReadToEnd();
                string periodScript;
                using (var periodReader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.MetaStudioPeriod.js")))
                    periodScript = periodReader.ReadToEnd();

                foreach (string platform in new[] { "Facebook", "Instagram" })
                {
                    if (!active() || generation != StudioCalendarCache.Generation(workspace, "Facebook")) return new List<StudioPeriodReport>();
                    string analyticsUrl = "https://business.facebook.com/latest/insights/results?asset_id="
                        + pageId + "&platform=" + platform + "&time_range=%2522LAST_" + days + "D%2522";
                    // The script text is followed by an argument list, so the resource must
                    // evaluate to a callable function; Serialize emits quoted JavaScript string
                    // literals.
                    string callText = periodScript + "(" + runScript.Serialize(pageId) + "," + runScript.Serialize(platform) + ","
                        + days + ")";
                    core.Navigate(analyticsUrl);
                    // Up to 30 polls 500 ms apart, about 15 seconds per platform.
                    for (int attempt = 0; attempt < 30; attempt++)
                    {
                        await Task.Delay(500);
                        if (!active() || generation != StudioCalendarCache.Generation(workspace, "Facebook")) return new List<StudioPeriodReport>();
                        string found = await core.ExecuteScriptAsync(callText);
                        string json = found;
                        // ExecuteScriptAsync returns JSON text, and the literal null means the
                        // page has no result yet.
                        if (string.IsNullOrEmpty(json) || json == "null") continue;
                        var found_report = runScript.Deserialize<StudioPeriodReport>(json);
                        // Facebook reports must belong to the page itself. Instagram reports pass
                        // when no linked account is known, or when exactly one is known and
                        // matches; with two linked accounts every Instagram report is rejected.
                        if (found_report != null && found_report.Platform == platform &&
                            (platform == "Facebook" ? found_report.Owner == pageId : linkedInstagram.Count == 0 ||
                             (linkedInstagram.Count == 1 && linkedInstagram[0] == found_report.Owner)))
                            reports.Add(found_report);
                        // Any non-null result ends polling, whether or not it was accepted.
                        break;
                    }

                    // Breakdowns are read only for a report accepted for this platform.
                    StudioPeriodReport report = reports.FirstOrDefault(r => r.Platform == platform);
                    if (report != null)
                    {
                        // Audience data has its own deadline.
                        try
                        {
                            // A COMException here leaves the accepted report in the list without
                            // new breakdowns.
                            core.Navigate("https://business.facebook.com/latest/insights/people/?asset_id="
                                + pageId + "&platform=" + platform);
                            string peopleCallText = tableScript + "(" + runScript.Serialize(pageId) + "," + runScript.Serialize(platform) + ","
                                + runScript.Serialize(report.Owner) + ")";
                            // Up to 12 polls, about 6 seconds.
                            for (int tries = 0; tries < 12; tries++)
                            {
                                await Task.Delay(500);
                                if (!active() || generation != StudioCalendarCache.Generation(workspace, "Facebook"))
                                    return new List<StudioPeriodReport>();
                                string tablesText = await core.ExecuteScriptAsync(peopleCallText);
                                string json = tablesText;
                                if (string.IsNullOrEmpty(json) || json == "null") continue;
                                List<StudioAudienceBreakdown> decoded = runScript.Deserialize<List<StudioAudienceBreakdown>>(json);
                                // A null decode keeps the existing breakdowns but still ends
                                // polling. Rows that fail ValidFor this report (its platform and
                                // period) are dropped.
                                if (decoded != null) report.Breakdowns = decoded
                                    .Where(b => b.ValidFor(report)).ToList();
                                break;
                            }
                        }
                        catch (COMException)
                        {
                        }
                    }
                }
                // Holds at most one report per platform, so zero to two entries.
                return reports;
            });
        }

        private async Task<List<StudioPeriodReport>> TikTokExport(string workspace, int days, Func<bool> active)
        {
            var empty = new List<StudioPeriodReport>();
            // Handles are compared case-insensitively, so two spellings differing only in case
            // count as one owner.
            List<string> owners = StudioCalendarCache.Read(workspace, "TikTok").Select(r => r.AccountId)
                .Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Exactly one handle of 2 to 24 letters, digits, dots or underscores is required.
            if (owners.Count != 1 || !Regex.IsMatch(owners[0], @"^[A-Za-z0-9._]{2,24}$") ||
                !new[] { 7, 28, 90 }.Contains(days)) return empty;

            var runScript = new JavaScriptSerializer();
            string owner = owners[0].ToLowerInvariant();
            string specific;
            using (var tReader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.TikTokStudioAnalytics.js")))
                specific = tReader.ReadToEnd();
            // Placeholders in the script are replaced with the serialized lowercased handle and a
            // preset: 7 gives 7, 28 gives 28, and 90 gives 365.
            string script = specific.Replace("__OWNER__", runScript.Serialize(owner))
                .Replace("__PRESET__", (days == 90 ? 365 : days).ToString(CsvCulture));
            return await WithStudioReportBrowser(workspace, "TikTok", async core =>
            {
                // First read passes null as the last argument; a null result ends the export
                // empty.
                StudioPeriodReport overview = await ReadTikTokPeriodReportAsync(core, script, owner, days, active, null);
                if (overview == null || !active()) return empty;
                // For 7 and 28 days a second read runs with the overview passed in; its return
                // value is ignored, and IO, data and COM failures are swallowed so the overview is
                // still returned.
                if (days == 7 || days == 28) try { await ReadTikTokPeriodReportAsync(core, script, owner, days, active, overview); } catch (IOException) { } catch (InvalidDataException) { } catch (COMException) { }
                // Rechecked after the awaits so a deactivated export returns nothing.
                return !active() ? empty : new List<StudioPeriodReport> { overview };
            });
        }
    }
}
