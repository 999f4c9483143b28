/*
 * Holds the state of the Instagram review dialog and the handlers it uses. These cover persisting
 * the "allow another copy" preference, gating the confirm button on that checkbox, and recognising
 * an earlier job for the same account and video that still awaits verification. They also read the
 * cached Instagram coverage for the workspace. ReviewedQueueRequest bundles what is needed to
 * fetch a publishing grant and queue the reviewed job with its approval time and zone.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace SolleRia {
    public partial class MainWindow {
        sealed class InstagramReviewDialog {
            public string workspace;
            public string account;
            public string zone;
            public Video source;
            public System.Windows.Window window;
            public System.Windows.Controls.TextBox caption;
            public Settings preferences;
            public System.Windows.Controls.CheckBox copy;
            public string operation;
            public System.Windows.Controls.Button confirm;
            public MainWindow owner;
            public MetaReadIdentity identity;
            public bool priorUnconfirmed;

            public void SaveCopyPreference() {
                // Refuses to save if the selected workspace changed since the dialog opened.
                if (owner.Wid != workspace) {
                    throw new InvalidOperationException("Reopen preferences in the selected workspace.");
                }
                // The old nullable value is kept so that a failed save restores the in-memory
                // setting before the exception is rethrown.
                bool? previous = preferences.InstagramAllowAnotherCopy;
                preferences.InstagramAllowAnotherCopy = copy.IsChecked == true;
                try {
                    owner.Save();
                } catch {
                    preferences.InstagramAllowAnotherCopy = previous;
                    throw;
                }
            }

            public void OnCopyToggled(object sender, System.Windows.RoutedEventArgs args) {
                // Confirm is enabled only while the box is checked. An indeterminate (null) state
                // counts as unchecked.
                confirm.IsEnabled = copy.IsChecked == true;
            }

            public bool IsPendingVerification(InstagramLocalJob j) {
                // A job matches only if it is hidden from the calendar, in NeedsVerification, for
                // the same Instagram account and the same source hash, and already has a container
                // id.
                return j.HiddenFromCalendar && j.Status == "NeedsVerification" && j.Request.InstagramId == account && j.Request.Source.Hash == source.Hash && j.ContainerId != null;
            }

            public List<InboxVideoCoverage> ReadCoverage() {
                InboxCoverageCacheReader reader = new InboxCoverageCacheReader(Store.DataDirectory);
                // Only Instagram coverage is requested from the cache.
                return reader.ReadForDisplay(owner.state, workspace, new string[] { "Instagram" });
            }

            public bool IsSourceCoverage(InboxVideoCoverage item) {
                // Matches on the video id, not on the content hash used for pending jobs.
                return item.VideoId == source.Id;
            }

            static bool IsInstagramPlatform(InboxPlatformCoverage coverage) {
                return coverage.Platform == "Instagram";
            }

            internal sealed class ReviewedQueueRequest {
                public InstagramReviewDialog dialog;
                public MetaConnectionClient client;
                public DateTime approved;
                public InstagramJobRequest request;
                public bool browserShare;

                public Task<InstagramPublishingGrant> GetGrantAsync(CancellationToken token) {
                    return client.GetInstagramPublishingGrantAsync(dialog.workspace, token);
                }

                public InstagramLocalJob QueueReviewed() {
                    // Queues the request with the approval time, the dialog's zone and whether it
                    // goes through browser Share.
                    return dialog.owner.InstagramJobs().QueueReviewed(request, approved, dialog.zone, browserShare);
                }
            }
        }
    }
}
