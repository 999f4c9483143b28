/*
 * Backs the schedule-correction review. It checks whether Meta's browser controls offer
 * rescheduling for one exact Instagram post, starts a fresh upload from a verified local source,
 * and holds the live state of the correction review dialog. Both async handlers read the workspace
 * id Wid before their first await and stop if it has changed afterwards, so a late result is not
 * applied to a different workspace. CorrectionReviewState groups the dialog's controls, selection
 * and delegates. Its methods call the render, sync, tell, scoped and visible delegates, so those
 * must be assigned before the methods run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using IContainer = System.ComponentModel.IContainer;
using Point = System.Windows.Point;
using WfForms = System.Windows.Forms;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read-only check of an Instagram post: it opens the scheduled copy in the workspace's
        /// Meta browser, asks whether rescheduling is offered, and probes timezone display only
        /// when it is. The result is logged and shown, and nothing is moved.
        /// </summary>
        async void CheckInstagramScheduleControls(Window owner, UnifiedCorrectionAction action)
        {
            // Returns silently while another operation runs, in demo mode, or when the action is
            // not a native Instagram post that can be reviewed.
            if (busy || demo || !NativeInstagramReviewable(action)) {
                return;
            }
            var workspace = Wid;
            var identity = MetaIdentity();
            // The stored Meta identity must own the post. On a mismatch or a missing identity, the
            // user can jump to Accounts, which closes the review window first.
            if (identity == null || identity.InstagramId != action.AccountId) {
                if (UiNotice.Show(owner, "This post belongs to a different or disconnected Instagram account. Open Accounts to check the connection for this workspace.",
                    "Check Instagram connection", MessageBoxButton.YesNo, MessageBoxImage.None, "Open Accounts") == MessageBoxResult.Yes) {
                    owner.Close();
                    ShowPage("Accounts");
                }
                return;
            }
            // These ids are captured before the await so the reply can be compared against exactly
            // what was requested.
            var account = identity.InstagramId;
            var page = identity.PageId;
            var remote = action.RemoteId;
            owner.Close();
            var review = await MetaOperation<Dictionary<string, object>>("Check Instagram schedule controls",
                "Opening the exact scheduled copy in this workspace’s Meta browser. This checks available controls; it does not move or publish the post.",
                async token => {
                    // Opening Meta tools yields the page rows the browser can see. The first row
                    // with a non-blank pageId becomes the browser context for the review. With no
                    // such row, the operation throws.
                    var opened = await BrowserClient().SendAsync("openMetaTools", workspace, "Facebook", null, token, null);
                    var pages = opened.TryGetValue("pages", out var pageRows) && pageRows is IEnumerable
                        ? ((IEnumerable)pageRows).Cast<object>().OfType<Dictionary<string, object>>().ToList()
                        : new List<Dictionary<string, object>>();
                    var pageId = pages.Select(p => InspectionText(p, "pageId")).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
                    if (pageId == null) {
                        throw new InvalidOperationException("The workspace Meta browser did not open. Finish its sign-in in Accounts.");
                    }
                    var result = await BrowserClient().ReviewInstagramPostAsync(workspace, pageId, account, page, remote, token);
                    // The costly timezone probe runs only when canReschedule is a boolean true,
                    // and its result rides along in the same dictionary under zoneProbe.
                    if (result.TryGetValue("canReschedule", out var offered) && offered is bool && (bool)offered) {
                        result["zoneProbe"] = await BrowserClient().ProbeInstagramTimezoneAsync(workspace, pageId, account, page, remote, token);
                    }
                    return result;
                }, null, null, null);
            // A null review means the operation produced no result. A changed Wid means the user
            // switched workspace while it ran. Either way, nothing is recorded.
            if (review == null || workspace != Wid) {
                return;
            }
            // The reply must echo the same account, page and post ids that were sent. Otherwise it
            // is rejected before any evidence is merged.
            if (InspectionText(review, "accountId") != account || InspectionText(review, "assetId") != page || InspectionText(review, "remoteId") != remote) {
                UiNotice.Show(this, "The returned schedule belongs to another account or post. No correction was enabled.", "Instagram identity changed");
                return;
            }
            MetaNativeScheduleEvidence.TryMergeReviewedFormDate(workspace, page, account, review, DateTime.UtcNow);
            var canReschedule = review.TryGetValue("canReschedule", out var rescheduleValue) && rescheduleValue is bool && (bool)rescheduleValue;
            var probe = review.TryGetValue("zoneProbe", out var probeValue) ? probeValue as Dictionary<string, object> : null;
            var detail = "";
            // Diagnostics are logged only when rescheduling was offered and a probe dictionary
            // came back.
            if (canReschedule && probe != null) {
                var responsive = probe.TryGetValue("browserZoneResponsive", out var zoneValue) && zoneValue is bool && (bool)zoneValue;
                var diagnostics = probe.TryGetValue("diagnostics", out var diagnosticValue) ? diagnosticValue as Dictionary<string, object> : null;
                if (diagnostics != null) {
                    var summary = new Dictionary<string, object>();
                    // Only these four top-level diagnostic keys are copied, so the log line stays
                    // short.
                    foreach (var key in new[] { "failureCode", "stage", "sampleIndex", "completedSamples" }) {
                        if (diagnostics.TryGetValue(key, out var keyValue)) {
                            summary[key] = keyValue;
                        }
                    }
                    var observations = new List<Dictionary<string, object>>();
                    if (diagnostics.TryGetValue("observations", out var observationRows) && observationRows is IEnumerable) {
                        foreach (var row in (IEnumerable)observationRows) {
                            var observation = row as Dictionary<string, object>;
                            // At most three observations are kept. With five dictionary rows, only
                            // the first three reach the log. Each is trimmed to the listed fields.
                            if (observation != null && observations.Count < 3) {
                                var kept = new Dictionary<string, object>();
                                foreach (var field in new[] { "sampleIndex", "requestedZone", "nativeDateFormat", "localDate", "localTime", "inferredUtc", "actualZone", "actualOffsetMinutes" }) {
                                    if (observation.TryGetValue(field, out var fieldValue)) {
                                        kept[field] = fieldValue;
                                    }
                                }
                                observations.Add(kept);
                            }
                        }
                    }
                    summary["observations"] = observations;
                    // This suffix is appended to the display-consistency log line below, e.g. "
                    // Time check: X (Y)."
                    detail = " Time check: " + InspectionText(diagnostics, "failureCode") + " (" + InspectionText(diagnostics, "stage") + ").";
                    Store.Log(state, "Instagram time-check diagnostics: " + new JavaScriptSerializer().Serialize(summary), workspace);
                }
                Store.Log(state, "Instagram exact-form time display: " + (responsive
                    ? "responded consistently to controlled timezone checks; mutation timezone remains unverified."
                    : "could not establish consistent timezone display.") + detail, workspace);
                // Saving happens only on this branch, after the two log entries are written.
                Save();
            }
            // The message differs only by canReschedule. Either way it states that no change was
            // made.
            UiNotice.Show(this, canReschedule
                ? "Meta offers rescheduling for this exact post.\n\nCurrent time shown: " + InspectionText(review, "dateText") + " at " + InspectionText(review, "localTime") +
                  "\n\nNo change was made. Midnight still needs to verify the scheduling timezone and target-day capacity for this account. Reconnecting is not required."
                : "Meta does not offer rescheduling for this exact post in its browser controls. No change was made. Check this exact copy in Instagram Scheduled content. If it cannot be moved there, remove the old scheduled copy before using Review later app release. That creates an app-managed release and requires Midnight running. Refreshing accounts will not add a missing control.",
                "Instagram schedule controls");
        }

        /// <summary>
        /// Starts a new upload for a correction. The action must belong to the current workspace,
        /// carry a UTC target and point at a hash-identified local video that is not flagged for
        /// review.
        /// </summary>
        async void CreateReviewedUpload(Window owner, UnifiedCorrectionAction action)
        {
            var workspace = Wid;
            try {
                // A NewUtc with Local or Unspecified Kind is rejected, so the editors receive an
                // unambiguous UTC time.
                if (action.WorkspaceId != workspace || !action.NewUtc.HasValue || action.NewUtc.Value.Kind != DateTimeKind.Utc) {
                    throw new InvalidOperationException("Refresh the proposal to establish the exact creator and UTC target first.");
                }
                if (!(action.MediaKey ?? "").StartsWith("source-sha256:", StringComparison.Ordinal)) {
                    throw new InvalidOperationException("Link and verify the exact local source before creating a new upload.");
                }
                // Index 14 is the length of "source-sha256:", so "source-sha256:ab12" yields
                // "ab12".
                var hash = action.MediaKey.Substring(14);
                var source = Videos.FirstOrDefault(v => v.WorkspaceId == workspace && v.Hash == hash && !v.NeedsReview);
                if (source == null) {
                    throw new InvalidOperationException("The confirmed source is unavailable or needs version review. Open the Video Library first.");
                }
                // Verification runs on the thread pool to keep the UI responsive. Any exception it
                // throws reaches the catch below.
                await Task.Run(() => AutoMetadataReviewStore.Verify(source));
                // If the workspace switched during verification, the handler returns without
                // closing the dialog or opening an editor.
                if (Wid != workspace) {
                    return;
                }
                owner.Close();
                // Any platform other than these two closes the dialog without opening an editor.
                if (action.Platform == "Instagram") {
                    OpenInstagramScheduling(source, false, action.NewUtc);
                } else if (action.Platform == "Facebook") {
                    OpenFacebookPublishing(source, action.NewUtc, false);
                }
            } catch (Exception error) {
                UiNotice.Show(owner, error.Message, "Upload review needs attention");
            }
        }

        private sealed partial class CorrectionReviewState
        {
            public string workspace;
            public string zone;
            /// <summary>
            /// When true, IsVisiblePlatform accepts every platform regardless of scope.
            /// </summary>
            public bool all;
            /// <summary>
            /// Platform filter used by ScopedActions and IsVisibleCapability.
            /// </summary>
            public Func<string, bool> visible;
            /// <summary>
            /// Source of the actions the buttons and selection are judged against. Sync and Expire
            /// call it repeatedly.
            /// </summary>
            public Func<IEnumerable<UnifiedCorrectionAction>> scoped;
            public List<UnifiedCorrectionCapability> scopedAccess;
            public ThemedDialog window;
            public TextBlock summary;
            public TextBlock guidance;
            public WrapPanel toolbar;
            public TextBox search;
            public TextBlock hint;
            public ComboBox filter;
            public int warningCount;
            public StackPanel body;
            public ScrollViewer list;
            public WrapPanel pages;
            public TextBlock status;
            public WrapPanel footer;
            public CancellationTokenSource cancellation;
            public bool running;
            /// <summary>
            /// True while the user picks individual changes. Apply then counts selected instead of
            /// displayedMoves.
            /// </summary>
            public bool choosing;
            /// <summary>
            /// Action ids chosen in selection mode. Expire prunes ids that no longer apply.
            /// </summary>
            public HashSet<string> selected;
            /// <summary>
            /// Moves currently ready without selection. Their count drives the default Apply label.
            /// </summary>
            public List<string> displayedMoves;
            public int currentPage;
            public Button applyButton;
            public Button verifyButton;
            public Button chooseButton;
            public Action render;
            public Action sync;
            public Action<string> tell;
            public Action<bool> work;
            public Action<DateTime> expire;
            public Func<UnifiedCorrectionAction, DateTime, int> priority;
            public DateTime nextTransition;
            public Action filtered;
            public DispatcherTimer timer;
            public MainWindow host;
            public UnifiedCorrectionPlan plan;
            /// <summary>
            /// Applies the given action ids and returns a message. When it is null, the Apply
            /// button stays disabled.
            /// </summary>
            public Func<IList<string>, CancellationToken, Task<string>> apply;
            public Func<CancellationToken, Task<string>> verify;
            public Action refresh;
            public string scope;

            /// <summary>
            /// A scope of "instagram" matches the platform "Instagram", because the comparison
            /// ignores case.
            /// </summary>
            public bool IsVisiblePlatform(string platform)
            {
                return all || string.Equals(scope, platform, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Filters through the visible delegate rather than calling IsVisiblePlatform directly,
            /// so whatever predicate was assigned decides.
            /// </summary>
            public IEnumerable<UnifiedCorrectionAction> ScopedActions()
            {
                return plan.Actions.Where(a => visible(a.Platform));
            }

            public bool IsVisibleCapability(UnifiedCorrectionCapability capability)
            {
                return visible(capability.Platform);
            }

            public void ShowReviewTools()
            {
                host.ShowScheduleReviewTools(window, scopedAccess, plan, visible, refresh);
            }

            /// <summary>
            /// An empty or whitespace message collapses the status line instead of leaving a blank
            /// gap.
            /// </summary>
            public void Tell(string message)
            {
                status.Text = message;
                status.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
            }

            /// <summary>
            /// Returns early until the buttons exist. With choosing off and 1 ready move, Apply
            /// reads "Move 1 ready post". With choosing on and 3 selected, it reads "Apply selected
            /// (3)".
            /// </summary>
            public void Sync()
            {
                if (applyButton == null) {
                    return;
                }
                var count = choosing ? selected.Count : displayedMoves.Count;
                applyButton.Content = choosing
                    ? (count == 0 ? "Apply selected" : "Apply selected (" + count + ")")
                    : (count == 0 ? "Move ready posts" : "Move " + count + (count == 1 ? " ready post" : " ready posts"));
                applyButton.IsEnabled = !running && apply != null && count > 0;
                // In selection mode, Apply stays visible even at zero, so the user can see it is
                // awaiting picks.
                applyButton.Visibility = choosing || count > 0 ? Visibility.Visible : Visibility.Collapsed;
                chooseButton.Content = choosing ? "Cancel selection" : "Choose changes";
                // Choose is offered only while at least one scoped action can currently be
                // applied, or while already choosing, so the user can cancel.
                chooseButton.Visibility = choosing || scoped().Any(a => CanApplyProposal(a, DateTime.UtcNow)) ? Visibility.Visible : Visibility.Collapsed;
                // Verify is shown whenever a scoped action awaits readback. It is enabled only
                // when nothing is running and a verify delegate exists.
                verifyButton.IsEnabled = !running && verify != null && scoped().Any(PendingReadback);
                verifyButton.Visibility = scoped().Any(PendingReadback) ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// Locks or unlocks every interactive region together. Sync then recomputes button
            /// enablement against the new running flag.
            /// </summary>
            public void Work(bool active)
            {
                running = active;
                toolbar.IsEnabled = !active;
                pages.IsEnabled = !active;
                body.IsEnabled = !active;
                footer.IsEnabled = !active;
                sync();
            }

            /// <summary>
            /// Drops any selected id whose action is gone or no longer applicable at now, then
            /// warns the user and re-renders so the counts change visibly.
            /// </summary>
            public void Expire(DateTime now)
            {
                selected.RemoveWhere(id => !scoped().Any(a => a.Id == id && CanApplyProposal(a, now)));
                tell("The available changes have updated. Check the new count before continuing.");
                render();
            }

            /// <summary>
            /// Ignored while work runs. The selection is cleared both when entering and when
            /// leaving selection mode, so stale picks never carry over.
            /// </summary>
            public void ToggleChoosing()
            {
                if (running) {
                    return;
                }
                choosing = !choosing;
                selected.Clear();
                tell("");
                render();
            }
        }
    }
}
