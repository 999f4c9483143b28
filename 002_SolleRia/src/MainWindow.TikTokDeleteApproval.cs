using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The permanent-delete approval for one verified replacement, bound to the record's
        /// current challenge, ids, hash and times and valid for 10 minutes. The typed confirmation
        /// stands for the coordinator's required wording only when it is DELETE; any other text is
        /// passed on as typed, and the coordinator refuses it.
        /// </summary>
        static NativeReplacementDeleteApproval TikTokDeleteApproval(NativeScheduleReplacementRecord record, string workspace, string confirmation)
        {
            DateTime approved = DateTime.UtcNow;
            string required = NativeScheduleReplacementCoordinator.RequiredApprovalText(record.Request.OldRemoteId, record.ReplacementRemoteId);
            return new NativeReplacementDeleteApproval
            {
                OperationJournalId = record.Id, Challenge = record.DeleteApprovalChallenge, WorkspaceId = workspace,
                Platform = "TikTok", AccountId = record.Request.AccountId, OldRemoteId = record.Request.OldRemoteId,
                ReplacementRemoteId = record.ReplacementRemoteId, SourceSha256 = record.Request.SourceSha256,
                OldTargetUtc = record.Request.OldTargetUtc, NewTargetUtc = record.Request.NewTargetUtc,
                ApprovedUtc = approved, ExpiresUtc = approved.AddMinutes(10),
                ApprovalText = string.Equals((confirmation ?? "").Trim(), "DELETE", StringComparison.Ordinal) ? required : confirmation
            };
        }

        /// <summary>
        /// The workspace's TikTok jobs TikTok may have taken without the app recording the post:
        /// a publish ID was returned, and the job is neither published nor cancelled.
        /// </summary>
        List<TikTokLocalJob> PendingTikTokJobs(string workspace)
        {
            return TikTokJobs().Read(workspace).Where(j => j.PublishId != null && j.Status != TikTokLocalJobState.Published && j.Status != TikTokLocalJobState.DeletedLocally).ToList();
        }

        /// <summary>
        /// The Windows time-zone id a workspace's schedule is kept in.
        /// </summary>
        static string WorkspaceTimeZone(Settings settings)
        {
            return settings.TimeZoneId;
        }

        /// <summary>
        /// A UTC instant as the "yyyy-MM-dd HH:mm" wall time in the zone, the form Engine.ToUtc
        /// reads back.
        /// </summary>
        static string FormatUser(DateTime utc, string zone)
        {
            return Local(utc, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares the saved library with the snapshot taken before a job run. When another
        /// writer saved it meanwhile, the window takes the newer library and redraws, so its next
        /// save is not refused against a stale copy. Nothing happens when no snapshot was taken.
        /// </summary>
        async Task UpdateIfStale(MediaStoreSnapshot before)
        {
            if (demo || before == null) return;
            MediaStoreSnapshot now = await Task.Run(() => Store.ReadSnapshot());
            if (now == null || now.Fingerprint == before.Fingerprint || now.Fingerprint == state.LoadedFingerprint) return;
            state = await Task.Run(() => Store.Load());
            Render();
        }
    }

    /// <summary>
    /// Plain windows opened over the main window get the same deferred appearance pass as the
    /// themed dialogs, so they follow the app's current look.
    /// </summary>
    static class SurfaceNavigation
    {
        public static void Attach(MainWindow owner, Window surface)
        {
            if (surface.Owner == null) surface.Owner = owner;
            surface.Loaded += delegate
            {
                surface.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(delegate { AppearancePreferences.ApplyTree(surface); }));
            };
        }
    }
}
