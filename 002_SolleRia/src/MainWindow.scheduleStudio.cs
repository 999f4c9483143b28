/*
 * Reads a workspace's publishing schedule from its signed-in studio session and returns a status
 * text. Instagram and Facebook share the Facebook session and the Meta planner maps. Other
 * platforms use the studio read maps, keyed by the cache generation. A second request for the same
 * range waits for the read in progress and reuses its status. ReadStudioSchedule is the UI entry
 * that opens the studio when no confirmation exists. RunWithTikTokCorrectionSessions disposes the
 * TikTok sessions a correction opens.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public partial class MainWindow
    {
        // Joins a read already in progress for the same range, otherwise starts one, and returns the cached status.
        private async Task<string> ReadWorkspaceStudioAsync(string workspace, string platform, CancellationToken token)
        {
            bool meta = platform == "Instagram" || platform == "Facebook";
            string session = meta ? "Facebook" : platform;
            // In demo mode, for a workspace other than the current one, or without a studio
            // confirmation, only a sign-in hint is returned.
            if (demo || workspace != Wid || StudioConfirmation(workspace, session) == null)
                return "Open " + (meta ? "Facebook" : platform) + " in MM and sign in to read this workspace’s schedule.";

            DateTime start, end;
            PlannerRange(out start, out end);
            // The generation is captured here; if the cache generation later differs, current()
            // turns false and the read is cancelled.
            var generation = StudioCalendarCache.Generation(workspace, session);
            string key = workspace + "|" + platform + "|" + generation;
            // For a Meta platform the range key comes from RangeKey; for others it is the
            // generation key plus both range ticks.
            string rangeKey = meta ? RangeKey(workspace, start, end) : key + "|" + start.Ticks + "|" + end.Ticks;
            Func<bool> reading = () => meta ? plannerReading.Contains(workspace) : activeStudioReads.Contains(key);
            Func<bool> current = () => !demo && Wid == workspace && object.Equals(StudioCalendarCache.Generation(workspace, session), generation);
            Dictionary<string, string> status = meta ? plannerRanges : studioReadStatus;

            string existing;
            // The call joins only when a read is active and the stored status still begins with
            // "Reading ".
            bool joined = reading() && status.TryGetValue(rangeKey, out existing) && existing.StartsWith("Reading ", StringComparison.Ordinal);
            // Polls every 150 ms until the active read ends or the workspace, demo flag or
            // generation changes.
            while (reading() && current())
                await Task.Delay(150, token);

            token.ThrowIfCancellationRequested();
            if (!current()) throw new OperationCanceledException();

            // A joined call reuses the status the finished read left; otherwise this call marks
            // the read active and starts it.
            if (!(joined && status.TryGetValue(rangeKey, out existing)))
            {
                if (meta)
                {
                    plannerReading.Add(workspace);
                    plannerChecks[rangeKey] = DateTime.UtcNow;
                    plannerRanges[rangeKey] = "Reading Meta Planner…";
                    await SyncMetaPlanner(workspace, start, end);
                }
                else
                {
                    activeStudioReads.Add(key);
                    studioReadAt[rangeKey] = DateTime.UtcNow;
                    studioReadStatus[rangeKey] = "Reading " + platform + " Studio…";
                    await ReadStudioCalendar(workspace, platform, generation, key, rangeKey, start, end, false);
                }
            }

            token.ThrowIfCancellationRequested();
            if (!current()) throw new OperationCanceledException();
            // When no status was stored for the range, a fallback message is returned.
            return status.TryGetValue(rangeKey, out existing) ? existing : "Studio could not complete this schedule read.";
        }

        private async void ReadStudioSchedule(string platform)
        {
            if (demo || busy) return;
            string workspace = Wid;
            string session = platform == "Facebook" || platform == "Instagram" ? "Facebook" : platform;
            if (StudioConfirmation(workspace, session) == null)
                OpenLibraryStudio(workspace, session, null, true);
            // This check runs after OpenLibraryStudio, so an unconfirmed session or a workspace
            // switch ends the call without reading.
            if (Wid != workspace || StudioConfirmation(workspace, session) == null) return;

            string message = await MetaOperation<string>("Read " + platform + " Studio", "Reading this workspace’s schedule in MM…",
                token => ReadWorkspaceStudioAsync(workspace, platform, token), null, platform, null);
            // Views reload and the message is shown only when a message came back and the same
            // workspace is still current.
            if (message != null && Wid == workspace)
            {
                ReloadScheduleViewsFromCache(workspace);
                Notify(message);
            }
        }

        // Saved TikTok sessions opened for the correction live only as long as the run.
        private async Task<UnifiedCorrectionExecutionResult> RunWithTikTokCorrectionSessions(string workspace, UnifiedCorrectionPlan plan, CancellationToken token, IEnumerable<string> ids, List<IUnifiedCorrectionAdapter> adapters, bool includeTikTok, Func<Task<UnifiedCorrectionExecutionResult>> execute)
        {
            List<EmbeddedTikTokSession> sessions = new List<EmbeddedTikTokSession>();
            try
            {
                if (includeTikTok)
                    adapters.AddRange(await TikTokReplacementAdaptersAsync(workspace, plan, ids, sessions, token));
                return await execute();
            }
            finally
            {
                // Every session in the list is disposed, even when building adapters or executing
                // throws.
                foreach (EmbeddedTikTokSession session in sessions)
                    session.Dispose();
            }
        }
    }
}
