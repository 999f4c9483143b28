/*
 * Verifies TikTok publishing jobs and exact Instagram schedule times for the active workspace,
 * reading saved state instead of sending content again. The TikTok helpers build a connection
 * client from the workspace's saved settings. Job checks fetch a publishing grant first, then pass
 * it to the job verifier. The Instagram check compares native schedule evidence with cached
 * observations. It reads the planner through the workspace browser only for times still
 * unconfirmed, saves the projected results, and reports through a callback or a notice. Workspace
 * identity is captured first and compared again after each await, so results for a workspace the
 * user has left are discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// A client for the active workspace's saved connection service. The app connects by QR
        /// code, so no browser is launched.
        /// </summary>
        private TikTokConnectionClient TikTokClient()
        {
            string workspace = Wid;
            // A new client is built on every call, so the broker origin is reread from the
            // workspace settings each time; connection files live in a "tiktok-connections" folder
            // under the data directory.
            return new TikTokConnectionClient(new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) },
                Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
        }
        /// <summary>
        /// The connected account of the active workspace; an unreadable connection counts as none.
        /// </summary>
        private TikTokAccountIdentity TikTokIdentity()
        {
            if (demo) return null;
            // Any exception becomes null, so callers treat a broken connection the same as no
            // connection.
            try { return TikTokClient().GetIdentity(Wid); } catch (Exception) { return null; }
        }
        private async Task<TikTokLocalJob> VerifyTikTokRecoveryAsync(string workspace, TikTokLocalJob item, CancellationToken token)
        {
            // The grant is fetched before verification and passed in, so the verifier does not
            // obtain its own credentials.
            var grant = await TikTokClient().GetPublishingGrantAsync(workspace, token);
            // The publishing service is bound to the OpenId stored in the job's own request, not
            // to the current identity.
            return await TikTokJobs().VerifyAsync(workspace, item.Id, grant, new TikTokPublishingService(
                workspace, item.Request.OpenId, new MetaBrokerHttpTransport(), new TikTokBinaryTransport()), token);
        }

        private async void VerifyTikTokOperation(Window dialog, string workspace, TikTokLocalJob item)
        {
            TikTokLocalJob result = await MetaOperation("Verify TikTok operation", "Reading the saved publishing status only; no video is sent again.",
                token => VerifyTikTokRecoveryAsync(workspace, item, token));
            // A null result means the check did not finish, and the dialog stays open; a workspace
            // switch during the await also keeps the dialog and job list untouched.
            if (result != null && workspace == Wid) { dialog.Close(); ShowTikTokJobs(); }
        }
        private async void VerifySavedMetaTimes()
        {
            // With no callback, outcomes are shown as notice dialogs.
            await VerifySavedMetaTimesAsync(null);
        }
        private async Task VerifySavedMetaTimesAsync(Action<string> onResult)
        {
            // Returns silently while another operation runs or in demo mode.
            if (busy || demo) return;
            string workspace = Wid;
            var identity = MetaIdentity();
            if (identity == null) return;
            var evidence = MetaNativeScheduleEvidence.Load(workspace, identity.PageId, identity.InstagramId);
            if (evidence == null)
            {
                // Do not guess a timezone from server or account formatting. Obtain native contracts first,
                // then exact times can be projected to this Page's contract timezone and converted locally.
                if (onResult == null) ReadNativeMetaSchedules(null);
                // When a callback is supplied, missing evidence returns without reporting
                // anything.
                return;
            }
            // Both paths check the projection first.
            if (MetaCalendarVerifiedReference.Project(evidence, workspace, identity.PageId, identity.InstagramId, DateTime.UtcNow) == null)
            {
                if (onResult != null) onResult("Instagram · Calendar timezone needs verification");
                else UiNotice.Show(this, "The Instagram calendar timezone needs verification before exact times can be checked.", "Schedule time verification");
                return;
            }
            DateTime now = DateTime.UtcNow;
            TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(evidence.TimeZoneId);
            // The start day is today's date in the contract timezone, not in UTC; late UTC evening
            // in a zone ahead of UTC already gives the next day.
            DateTime from = TimeZoneInfo.ConvertTimeFromUtc(now, zone).Date;
            var cache = NativeScheduleObservations.Load(workspace, "Instagram", identity.InstagramId);
            // A record stays pending unless the cache holds an item with the same remote ID and
            // date text that is display-verified, Scheduled, still in the future, observed no
            // earlier than the record, and observed within the last 24 hours.
            var pending = evidence.Records.Where(r => r.Platform == "Instagram" && r.AccountId == identity.InstagramId &&
                (cache == null || !cache.Items.Any(i => i.RemoteId == r.NativePostId && i.DisplayTimeVerified && i.Status == "Scheduled" &&
                    i.ScheduledUtc.HasValue && i.ScheduledUtc.Value > now && i.ObservedUtc >= r.ObservedUtc &&
                    i.ObservedUtc >= now.AddHours(-24) && i.ObservedDateText == r.ObservedDateText))).ToList();
            // Keeps only the days in a 30-day window whose weekday, month abbreviation and day
            // number, followed by a comma, begin a pending record's observed text.
            var dates = Enumerable.Range(0, 30).Select(n => from.AddDays(n)).Where(d => pending.Any(r =>
                (r.ObservedDateText ?? "").StartsWith(d.ToString("ddd MMM d", System.Globalization.CultureInfo.InvariantCulture) + ",",
                StringComparison.OrdinalIgnoreCase))).Select(d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // If nothing is pending, the browser is not opened at all.
            if (pending.Count == 0) { if (onResult != null) onResult("Instagram · No outstanding time checks"); else UiNotice.Show(this, "All current Instagram times have been checked. Older unmatched observations remain available for review.", "Schedule time verification"); return; }
            string details = null;
            string result = await MetaOperation("Verify exact schedule times", "Checking the remaining schedule times…", async token =>
            {
                var session = await BrowserClient().SendAsync("openMetaTools", workspace, "Facebook", null, token);
                var workspacePages = session.TryGetValue("pages", out var sp) && sp is System.Collections.IEnumerable ?
                    ((System.Collections.IEnumerable)sp).Cast<object>().OfType<Dictionary<string, object>>().ToList() :
                    new List<Dictionary<string, object>>();
                // The first non-empty pageId among the workspace's pages is used; none means the
                // browser session is unusable.
                string connectedPageId = workspacePages.Select(p => InspectionText(p, "pageId")).FirstOrDefault(p => !string.IsNullOrEmpty(p));
                if (connectedPageId == null) throw new InvalidOperationException("The workspace Meta browser could not open.");
                var inv = CultureInfo.InvariantCulture;
                // With no matched days, the whole 30-day window is read and no day filter is
                // passed; otherwise only the span from the first to the last matched day is read.
                var verificationFrom = dates.Length == 0 ? from : DateTime.ParseExact(dates[0], "yyyy-MM-dd", inv);
                var verificationTo = dates.Length == 0 ? from.AddDays(29) : DateTime.ParseExact(dates[dates.Length - 1], "yyyy-MM-dd", inv);
                var data = await BrowserClient().ReadMetaPlannerRangeAsync(workspace, connectedPageId, identity.InstagramId, identity.PageId, verificationFrom, verificationTo, token, true, dates.Length == 0 ? null : dates);
                // A cancellation during the read stops the operation before any observation is
                // saved.
                token.ThrowIfCancellationRequested();
                var identities = InstagramCalendarTimeProof.ProjectPlanner(data, evidence, workspace, identity.PageId, identity.InstagramId, DateTime.UtcNow);
                // The projected identities replace the cache that decides pending records on the
                // next run.
                NativeScheduleObservations.Save(identities);
                var opened = data.TryGetValue("identityItems", out var items) && items is System.Collections.IEnumerable ?
                    ((System.Collections.IEnumerable)items).Cast<object>().OfType<Dictionary<string, object>>().ToList() :
                    new List<Dictionary<string, object>>();
                var failures = data.TryGetValue("identityFailures", out var fs) && fs is System.Collections.IEnumerable ?
                    ((System.Collections.IEnumerable)fs).Cast<object>().OfType<Dictionary<string, object>>().ToList() :
                    new List<Dictionary<string, object>>();
                // These details go only to the log, not to the user-facing message.
                details = " Opened IDs: " + opened.Count + ". " + string.Join("; ", opened.Select(c => InspectionText(c, "remoteId") + " " + InspectionText(c, "date") + " " + InspectionText(c, "timeText") + " offset=" + Convert.ToString(c.ContainsKey("browserOffsetMinutes") ? c["browserOffsetMinutes"] : null))) +
                    " Failures: " + string.Join("; ", failures.Select(c => InspectionText(c, "date") + " " + InspectionText(c, "reason")));
                return "Verified " + identities.Items.Count + " Instagram schedule time(s) in this check. No schedules changed.";
            });
            // The active workspace may have changed while the browser operation ran.
            if (workspace != Wid) return;
            // A null result from the operation is reported as incomplete.
            if (onResult != null) { onResult("Instagram · " + (result ?? "Time check incomplete")); return; }
            // Views are reloaded even when the check failed, since observations may already have
            // been saved.
            ReloadScheduleViewsFromCache(workspace);
            // Newlines are stripped so each log entry stays on one line.
            if (result != null) { Store.Log(state, "Schedule time verification: " + result.Replace("\n", " ") + details, workspace); Save(); UiNotice.Show(this, result, "Schedule time verification"); }
        }
    }
}
