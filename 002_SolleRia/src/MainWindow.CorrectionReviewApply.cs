/*
 * Runs the apply and verify steps of the correction review, and builds the Instagram host that can
 * refresh the Meta Planner timezone proof. Proposal rows and checkboxes feed IDs into the owning
 * review state. VerifyPending and ApplyChanges share a guard: nothing already running, same
 * workspace, delegate present. Each sets the busy flag with work(true) and clears it in a finally
 * block after calling an async delegate with the shared cancellation token.
 * LoadReviewedInstagramHost resolves the Meta identity and a browser page ID, then hands
 * RefreshInstagramPlannerProof to the host as a callback. The filter and match classes carry
 * captured values for LINQ predicates over actions, records and facts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private sealed partial class CorrectionReviewState
        {
            internal sealed partial class ProposalRow
            {
                public void EditTarget()
                {
                    // EditCorrectionTarget returns true only when the target was changed. Only
                    // then is the selection dropped, so any earlier ticks must be made again
                    // against the updated plan before the view is redrawn.
                    if (scope.host.EditCorrectionTarget(scope.window, scope.plan, item))
                    {
                        scope.selected.Clear();
                        scope.tell("Proposed time updated.");
                        scope.render();
                    }
                }

                public void ShowDetails()
                {
                    scope.host.ShowProposalDetails(scope.window, item, scope.zone, scope.refresh);
                }

                /// <summary>
                /// In compact mode the command line drops to row 1, column 0, left-aligned, and the
                /// times span both columns. In wide mode the command line sits beside the times in
                /// column 1, right-aligned.
                /// </summary>
                public void SetCompact(bool small)
                {
                    Grid.SetRow(commandLine, small ? 1 : 0);
                    Grid.SetColumn(commandLine, small ? 0 : 1);
                    Grid.SetColumnSpan(times, small ? 2 : 1);
                    commandLine.HorizontalAlignment =
                        small ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                }

                public void OnSizeChanged(object sender, SizeChangedEventArgs e)
                {
                    // Height-only resizes are ignored. The threshold is 255 + 340 = 595: a width
                    // of 590 passes true, while 600 passes false.
                    if (e.WidthChanged)
                    {
                        compact(e.NewSize.Width < 255 + 340);
                    }
                }
            }

            internal sealed class ProposalSelection
            {
                public ProposalRow proposal;
                public HashMatch section;
                public CorrectionReviewState owner;
                public CheckBox select;

                public void OnChecked(object sender, RoutedEventArgs e)
                {
                    // Eligibility is checked at the moment of ticking, not when the row was built.
                    // An expired proposal has its tick reverted, and the owner is told to expire
                    // at the same instant, so it is never added to the selection.
                    if (!MainWindow.CanApplyProposal(proposal.item, DateTime.UtcNow))
                    {
                        select.IsChecked = false;
                        owner.expire(DateTime.UtcNow);
                        return;
                    }
                    // Each accepted tick adds the action ID, and sync then runs so the owner can
                    // react to the new selection.
                    owner.selected.Add(proposal.item.Id);
                    owner.sync();
                }
            }

            public async void VerifyPending()
            {
                // Silently ignored while another run is active, after the host switches workspace,
                // or when no verify delegate was supplied.
                if (running || workspace != host.Wid || verify == null)
                {
                    return;
                }
                work(true);
                tell("Checking pending results with the platforms…");
                try
                {
                    try
                    {
                        // The delegate's returned string becomes the status text, and the view is
                        // redrawn only on success. On failure the exception message follows a
                        // fixed prefix and the current view is left as it is.
                        tell(await verify(cancellation.Token));
                        render();
                    }
                    catch (Exception ex)
                    {
                        tell("Verification needs attention. " + ex.Message);
                    }
                }
                finally
                {
                    work(false);
                }
            }

            public async void ApplyChanges()
            {
                // The scope object holds this state and the chosen IDs, so its methods can serve
                // as delegates for the candidate list and the freshness check.
                SelectionScope scope = new SelectionScope();
                scope.scope = this;
                if (running || workspace != host.Wid || apply == null)
                {
                    return;
                }
                // In choosing mode only the ticked IDs are applied; otherwise every displayed move
                // is. ToList takes a snapshot, so later edits to the selection do not change this
                // batch.
                scope.ids = choosing ? selected.ToList() : displayedMoves.ToList();
                if (scope.ids.Count == 0)
                {
                    return;
                }
                scope.candidates = scope.SelectedCandidates;
                // The freshness check is kept as a delegate because it runs twice. It runs once
                // here and again after the confirmation dialog, which can stay open long enough
                // for proposals to expire.
                Func<bool> current = scope.SelectionCurrent;
                if (!current())
                {
                    expire(DateTime.UtcNow);
                    return;
                }
                if (choosing)
                {
                    List<UnifiedCorrectionAction> list = scope.candidates();
                    // Confirmation is asked only for a hand-picked selection containing at least
                    // one non-routine move. The dialog lists every candidate, separated by blank
                    // lines, and shows the display time zone. Any answer but Yes cancels without
                    // touching state.
                    if (list.Any(a => !UnifiedScheduleCorrection.IsRoutineMove(a, DateTime.UtcNow)))
                    {
                        string details = string.Join("\n\n", scope.candidates().Select(scope.Describe));
                        if (UiNotice.Show(window,
                                "Review your selected changes (" + zone + ").\n\n" + details,
                                "Apply reviewed changes", MessageBoxButton.YesNo, MessageBoxImage.None,
                                "Apply selected changes") != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                }
                // The workspace may have changed, or a proposal lapsed, while the dialog was open,
                // so both are checked again before any work begins.
                if (workspace != host.Wid || !current())
                {
                    expire(DateTime.UtcNow);
                    return;
                }
                work(true);
                // Example: three IDs give "Checking and applying 3 changes…", and one gives "… 1
                // change…".
                tell("Checking and applying " + scope.ids.Count + (scope.ids.Count == 1 ? " change…" : " changes…"));
                try
                {
                    try
                    {
                        tell(await apply(scope.ids, cancellation.Token));
                        // The selection is cleared and choosing mode ends only after the apply
                        // delegate succeeds. After an exception the user keeps their ticks and can
                        // retry.
                        selected.Clear();
                        choosing = false;
                        render();
                    }
                    catch (Exception ex)
                    {
                        tell("These changes need attention. " + ex.Message);
                    }
                }
                finally
                {
                    work(false);
                }
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the Meta configuration, the read identity,
        /// Instagram native qualification or a browser page ID is missing. A null host means native
        /// Instagram moves are not offered.
        /// </summary>
        private async Task<InstagramReviewedHost> LoadReviewedInstagramHost(string workspace, string zone, CancellationToken token)
        {
            string profiles = Path.Combine(Store.DataDirectory, "browser-profiles");
            MetaBrokerConfig config = MetaConnectionSettings.LoadConfig(workspace);
            if (config == null)
            {
                return null;
            }
            string stateRoot = Path.Combine(Store.DataDirectory, "meta-connections");
            MetaBrokerHttpTransport transport = new MetaBrokerHttpTransport();
            MetaConnectionClient client = new MetaConnectionClient(config, stateRoot, transport, url => false);
            MetaReadIdentity identity = client.GetIdentity(workspace);
            if (identity == null)
            {
                return null;
            }
            // If qualification is not ready, outcomes already stored for the workspace's plan are
            // recorded first and readiness is checked again. Recording those outcomes can be what
            // completes qualification.
            if (!InstagramNativeQualification.Ready(profiles, workspace, identity.InstagramId, identity.PageId))
            {
                UnifiedCorrectionPlan plan = AllPlatformCorrections().LoadPlan(workspace);
                if (plan != null)
                {
                    RecordInstagramNativeOutcomes(plan, AllPlatformCorrections().ReadOutcomes(workspace));
                }
            }
            if (!InstagramNativeQualification.Ready(profiles, workspace, identity.InstagramId, identity.PageId))
            {
                return null;
            }
            // The "pages" value is optional. A missing or non-enumerable value gives an empty
            // list, and items that are not dictionaries are dropped. The first non-blank pageId
            // wins, and the browser page ID is kept separate from identity.PageId.
            Dictionary<string, object> tools = await BrowserClient().SendAsync("openMetaTools", workspace, "Facebook", null, token, null);
            object pages;
            List<Dictionary<string, object>> entries = tools.TryGetValue("pages", out pages) && pages is IEnumerable
                ? ((IEnumerable)pages).Cast<object>().OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
            string page = entries
                .Select(p => MainWindow.InspectionText(p, "pageId"))
                .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
            if (page == null)
            {
                return null;
            }
            // The refresh callback ignores its action argument. It captures the identity known
            // now, so a later account change is caught inside the refresh.
            return new InstagramReviewedHost(profiles, workspace, identity.InstagramId, identity.PageId, zone, page, BrowserClient(),
                (action, ct) => RefreshInstagramPlannerProof(workspace, zone, page, identity.InstagramId, identity.PageId, ct));
        }

        /// <summary>
        /// Every failure is raised as an InvalidOperationException with a user-facing message. A
        /// recent proof ends the call quietly without saving anything.
        /// </summary>
        private async Task RefreshInstagramPlannerProof(string workspace, string zone, string page,
            string expectedInstagram, string expectedPage, CancellationToken ct)
        {
            MetaBrokerConfig config = MetaConnectionSettings.LoadConfig(workspace);
            if (config == null)
            {
                throw new InvalidOperationException("The Meta connection configuration is unavailable.");
            }
            string stateRoot = Path.Combine(Store.DataDirectory, "meta-connections");
            MetaBrokerHttpTransport transport = new MetaBrokerHttpTransport();
            MetaConnectionClient client = new MetaConnectionClient(config, stateRoot, transport, url => false);
            MetaReadIdentity identity = client.GetIdentity(workspace);
            // The identity is read again and must still match the IDs captured when the host was
            // built; otherwise the refresh stops.
            if (identity == null || identity.PageId != expectedPage || identity.InstagramId != expectedInstagram)
            {
                throw new InvalidOperationException("The selected Meta account changed before capacity refresh.");
            }
            MetaNativeScheduleEnvelope evidence = MetaNativeScheduleEvidence.Load(workspace, identity.PageId, identity.InstagramId);
            if (evidence == null)
            {
                throw new InvalidOperationException("Read the native Meta source identities first.");
            }
            MetaPlannerTimeZoneProof proof = evidence.PlannerTimeZoneProof;
            // A proof counts as fresh only if its timestamp is marked UTC and is under four
            // minutes old. For example, one observed three minutes ago is reused, while one
            // observed five minutes ago, or one with Local or Unspecified kind, is refreshed.
            if (proof != null && proof.ObservedUtc.Kind == DateTimeKind.Utc
                && proof.ObservedUtc > DateTime.UtcNow.AddMinutes(-4.0))
            {
                return;
            }
            // Without a proof, or a proof lacking a scheduled reference time, a full calibration
            // runs against the stored evidence. Its result is saved as is.
            if (proof == null || !proof.ScheduledUtc.HasValue)
            {
                MetaPlannerTimeZoneProof calibrated = await ReadFacebookPlannerTimeZoneProof(workspace, page, evidence, zone, ct, null, null);
                if (calibrated == null)
                {
                    throw new InvalidOperationException("The native Planner timezone needs exact calibration.");
                }
                evidence.PlannerTimeZoneProof = calibrated;
                evidence.ObservedUtc = calibrated.ObservedUtc;
                MetaNativeScheduleEvidence.Save(evidence);
                return;
            }
            // With an existing reference, the Graph read of the referenced video must still show
            // it as unpublished and scheduled. A Published value of true or null fails the check.
            MetaPageGrant grant = await client.GetFacebookPublishingGrantAsync(workspace, ct);
            if (grant.PageId != identity.PageId)
            {
                throw new InvalidOperationException("The selected Page changed.");
            }
            FacebookScheduleObservation observation = await new FacebookVideoScheduleWriter(new MetaBrokerHttpTransport(), config.GraphVersion)
                .ReadAsync(grant, proof.CanonicalVideoId, ct);
            if (observation.Published != false || !observation.ScheduledUtc.HasValue)
            {
                throw new InvalidOperationException("The Planner reference is no longer scheduled.");
            }
            DateTime scheduled = observation.ScheduledUtc.Value;
            // Only the local day of the reference post in the display zone is read from the
            // Planner. For example, 23:30 UTC in a UTC+2 zone falls on the following local day.
            DateTime day = TimeZoneInfo.ConvertTimeFromUtc(scheduled, TimeZoneInfo.FindSystemTimeZoneById(zone)).Date;
            Dictionary<string, object> range = await BrowserClient().ReadMetaPlannerRangeAsync(
                workspace, page, identity.InstagramId, identity.PageId, day, day, ct, false, null);
            // The serialize round trip deep-copies the evidence, so the fresh one-day Range is
            // tried on the copy. Only the resulting proof and its timestamp are written back to
            // the stored evidence. The raised length limit lets large envelopes pass, since the
            // serializer throws when a payload exceeds it.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 4194304;
            MetaNativeScheduleEnvelope copy = serializer.Deserialize<MetaNativeScheduleEnvelope>(serializer.Serialize(evidence));
            copy.Range = MetaNativeScheduleImport.ParsePlannerRange(range, workspace, page, identity.PageId, identity.InstagramId, copy.Records, DateTime.UtcNow);
            MetaPlannerTimeZoneProof recalibrated = await ReadFacebookPlannerTimeZoneProof(workspace, page, copy, zone, ct, null, null);
            if (recalibrated == null)
            {
                throw new InvalidOperationException("The exact Planner reference could not be recalibrated.");
            }
            evidence.PlannerTimeZoneProof = recalibrated;
            evidence.ObservedUtc = recalibrated.ObservedUtc;
            MetaNativeScheduleEvidence.Save(evidence);
        }

        /// <summary>
        /// Holds the identity and workspace so its methods can be passed as predicates over
        /// correction actions.
        /// </summary>
        private sealed class InstagramMoveFilter
        {
            public MetaReadIdentity identity;
            public string workspace;

            public bool IsUnlinkedMove(UnifiedCorrectionAction a)
            {
                // A move that targets this Instagram account but has no remote post ID yet.
                return a.Platform == "Instagram" && a.AccountId == this.identity.InstagramId
                    && a.Kind == "ScheduleUpdate" && string.IsNullOrWhiteSpace(a.RemoteId);
            }

            public bool IsReadyMove(UnifiedCorrectionAction a)
            {
                // A move is ready only when both old and new times exist, the media key is not
                // blank, and the remote ID is 10 to 30 ASCII digits. For example, "12345" or a
                // null ID fails.
                return a.Platform == "Instagram" && a.Kind == "ScheduleUpdate"
                    && a.AccountId == this.identity.InstagramId && a.NewUtc.HasValue
                    && a.OldUtc.HasValue && Regex.IsMatch(a.RemoteId ?? "", "^[0-9]{10,30}$")
                    && !String.IsNullOrWhiteSpace(a.MediaKey);
            }
        }

        private sealed class InstagramRecordMatch
        {
            public MainWindow.InstagramMoveFilter filter;
            public UnifiedCorrectionAction action;

            public bool Matches(MetaNativeScheduleRecord r)
            {
                // A stored native record matches when its native post ID equals the action's
                // remote ID on the same account.
                return r.Platform == "Instagram"
                    && r.AccountId == this.action.AccountId && r.NativePostId == this.action.RemoteId;
            }
        }

        private sealed class InstagramFactMatch
        {
            public MainWindow.InstagramRecordMatch record;
            public MainWindow.InstagramMoveFilter filter;
            public bool exactCalendarPost;
            public string oldId;

            public bool Matches(UnifiedCorrectionFact f)
            {
                // The workspace, account and remote ID must all agree. In addition, either the
                // fact's media is confirmed with the same key, or the post is known to be an exact
                // calendar match and the fact's time equals the action's old time.
                return f.WorkspaceId == this.filter.workspace && f.Platform == "Instagram"
                    && f.AccountId == this.record.action.AccountId
                    && f.RemoteId == this.record.action.RemoteId
                    && ((f.MediaConfirmed && f.MediaKey == this.record.action.MediaKey)
                        || (this.exactCalendarPost && f.ScheduledUtc == this.record.action.OldUtc));
            }

            public bool DependsOnOld(UnifiedCorrectionAction a)
            {
                // Selects actions chained to the action whose ID is held in oldId.
                return a.DependsOnActionId == this.oldId;
            }
        }
    }
}
