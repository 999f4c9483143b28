using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// The first visible source choice under a calendar tile, or null while none is shown.
        /// </summary>
        static FrameworkElement VisibleCalendarPreviewSource(Panel sourceArea)
        {
            return sourceArea.Children.OfType<FrameworkElement>().FirstOrDefault(c => c.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// The releases a command sync would send for this creator: the schedule check covers the
        /// next 30 days in the creator's zone, and the planner keeps the destinations still
        /// missing from it.
        /// </summary>
        static List<CommandPlannedRelease> ScanPlatformConformance(AppState snapshot, string workspace, string[] targets)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.SettingsFor(workspace).TimeZoneId);
            DateTime today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date;
            ConformanceSnapshot scan = ScheduleConformanceReader.Read(snapshot, workspace, today, today.AddDays(29), forPlanning: true);
            return CommandPostPlanner.Build(snapshot, workspace, scan, null, targets, DateTime.UtcNow);
        }

        /// <summary>
        /// The saved first frame of a library video, one PNG per preview key (workspace, source,
        /// write time and length), under the data folder.
        /// </summary>
        static string PreviewCachePath(string key)
        {
            return Path.Combine(Store.DataDirectory, "preview-cache", Sha256Hex(Encoding.UTF8.GetBytes(key)) + ".png");
        }

        /// <summary>
        /// Runs a Meta schedule read that was queued while the background check held the window,
        /// once the window is idle and the queued binding still matches the connected account.
        /// </summary>
        void DrainPendingMetaRead()
        {
            if (!pendingMetaRead.HasPending) return;
            MetaReadIdentity identity = MetaIdentity();
            if (identity == null) { pendingMetaRead.Cancel(); return; }
            MetaScheduleReadBinding ready = pendingMetaRead.TakeWhenIdle(Wid, identity.PageId, identity.InstagramId, IsLoaded, busy);
            if (ready != null) ReadNativeMetaSchedules(null);
        }
    }
}
