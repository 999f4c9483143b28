using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Starts a Command Center release run for the active creator: the schedule check covers
        /// the next 30 days in the creator's zone, and each missing destination is sent through
        /// ProcessDestination. A recovery run works in the background on the due rows only; other
        /// runs show the account progress window and can be cancelled there.
        /// </summary>
        async Task RunCommandReleases(Video single, DateTime? requested, string[] platforms,
            bool recoveryOnly, IDictionary<string, string> selectedSources = null)
        {
            string workspace = Wid;
            AppState snapshot = CommandPlanningSnapshot();
            var zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.SettingsFor(workspace).TimeZoneId);
            DateTime today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date;
            Func<ConformanceSnapshot> scan = () => ScheduleConformanceReader.Read(snapshot, workspace, today, today.AddDays(29), forPlanning: true);
            // Recovery touches only the rows already due; a fresh run plans every destination.
            var eligible = new HashSet<string>(recoveryOnly
                ? CommandDeliveries.Where(IsDueDestination).Select(ReleaseDestinationKey)
                : Enumerable.Empty<string>());
            var currentRun = new HashSet<CommandReleaseDestination>();
            List<CommandReleaseDestination> rows;
            commandReleaseRunning = true;
            try
            {
                if (recoveryOnly)
                    rows = await RunCommandSchedulePass(token => RunCommandDestinations(token, scan, workspace, snapshot, today,
                        null, eligible, currentRun, single, requested, platforms, true, selectedSources), currentRun, CancellationToken.None);
                else
                {
                    // The progress line is handed over by the progress window before the run starts.
                    TextBlock progress = null;
                    rows = await MetaOperation<List<CommandReleaseDestination>>("Schedule releases",
                        "Checking connected schedules and sending each missing release.",
                        cancel => RunCommandSchedulePass(token => RunCommandDestinations(token, scan, workspace, snapshot, today,
                            progress, eligible, currentRun, single, requested, platforms, false, selectedSources), currentRun, cancel),
                        text => progress = text);
                }
            }
            finally { commandReleaseRunning = false; }
            if (rows == null || Wid != workspace) return;
            Render();
            if (!recoveryOnly) Notify(CommandReleaseDestination.PendingSummary(rows, rows.Count == 0
                ? "No release needed sending." : "Every release in this run is scheduled."));
        }
    }
}
