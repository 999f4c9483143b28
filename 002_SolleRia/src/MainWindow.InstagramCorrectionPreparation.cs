/*
 * Builds and gates schedule-correction plans for Meta platforms on the main window. The Instagram
 * pass blocks every matching update, then re-prepares only those backed by evidence, a single
 * native control record, host verification and an update capability, rewriting ids and the plan's
 * hash and summary. The Facebook pass injects one disposable test correction when a policy file
 * and a live readback agree. The disposable Instagram host loader checks the same broker, identity
 * and binding before wiring a capacity refresh. All three build a MetaConnectionClient from the
 * workspace broker config and the meta-connections data folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Mutates the plan's actions and appends to capabilities in place; it returns without
        /// changes when the filter excludes Instagram, no Instagram ScheduleUpdate exists, the
        /// reviewed host fails to load, or no ownership envelope exists for the page and Instagram
        /// pair.
        /// </summary>
        async Task PrepareReviewedInstagramActions(AppState snapshot, string workspace, string zone, string filter, UnifiedCorrectionPlan plan, List<UnifiedCorrectionFact> facts, List<UnifiedCorrectionCapability> capabilities, CancellationToken token, UnifiedCorrectionAction pickedPost = null) {
            if (filter == "All platforms" || filter == "Instagram") {
                // Loading the reviewed host is skipped entirely when the plan has no Instagram
                // schedule updates.
                if (plan.Actions.Any(a => a.Platform == "Instagram" && a.Kind == "ScheduleUpdate")) {
                    InstagramReviewedHost host = await LoadReviewedInstagramHost(workspace, zone, token);
                    if (host != null) {
                        MetaBrokerConfig broker = MetaConnectionSettings.LoadConfig(workspace);
                        // The identity's PageId and InstagramId scope the ownership envelope, the
                        // observations and every action filter below.
                        MetaReadIdentity identity = new MetaConnectionClient(broker, System.IO.Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false).GetIdentity(workspace);
                        MetaNativeScheduleEnvelope ownership = MetaNativeScheduleEvidence.Load(workspace, identity.PageId, identity.InstagramId);
                        if (ownership != null) {
                            NativeScheduleBatch evidence = NativeScheduleObservations.Load(workspace, "Instagram", identity.InstagramId);
                            // First pass: every Instagram update for this account, except one
                            // aimed at the account itself, is blocked with its evidence reason. Nothing
                            // stays Prepared unless the second pass below prepares it again.
                            foreach (UnifiedCorrectionAction action in plan.Actions.Where(a => a.Platform == "Instagram" && a.AccountId == identity.InstagramId && a.RemoteId != identity.InstagramId && a.Kind == "ScheduleUpdate")) {
                                action.Status = "Blocked";
                                // The reason comes from the action's observation key checked
                                // against both the observations and the ownership envelope, and
                                // RequiredAction repeats it for display.
                                action.BlockedReason = InstagramNativeFactIdentity.MissingReason(action.ObservationKey, evidence, ownership);
                                action.RequiredAction = action.BlockedReason;
                            }
                            // Only videos with current native control rows are transitional. Exact facts
                            // present without current control rows stay blocked as missing/partial.
                            foreach (UnifiedCorrectionAction action in plan.Actions.Where(a => a.Platform == "Instagram" && a.AccountId == identity.InstagramId && a.RemoteId != identity.InstagramId && a.Kind == "ScheduleUpdate").ToList()) {
                                // Any action blocked with a reason outside these four keeps the
                                // reason set by the first pass and is not retried.
                                if (action.Status == "Blocked" && !new[] {
                                    "The native queue is partial or stale.",
                                    "Native coverage is partial. This tentative target is not verified empty.",
                                    "Refresh complete current-account schedule coverage before selecting an empty date.",
                                    "This exact video needs fresh platform verification before it can be moved."
                                }.Contains(action.BlockedReason)) continue;
                                // The picked calendar post may match a fact of any kind, but only
                                // when its media key is the exact post key and Schedule is its
                                // only field. Every other action needs a media-confirmed fact.
                                bool exactCalendarPost = action == pickedPost && action.MediaKey == "instagram-post:" + action.AccountId + ":" + action.RemoteId && action.Fields.Count == 1 && action.Fields[0] == "Schedule";
                                // A fact matches only on the same account and remote id with a
                                // scheduled time within one second of the action's old time, both
                                // taken as UTC: 10:00:00.4Z against 10:00:00Z passes (0.4),
                                // 10:00:01Z fails because 1 is not below 1.
                                if (!facts.Any(f => f.Platform == "Instagram" && f.AccountId == identity.InstagramId && f.RemoteId == action.RemoteId && (exactCalendarPost || f.MediaConfirmed) && f.ScheduledUtc.HasValue && Math.Abs((f.ScheduledUtc.Value.ToUniversalTime() - action.OldUtc.Value.ToUniversalTime()).TotalSeconds) < 1)) continue;
                                // The native record's time is compared as stored, without
                                // conversion, against the old time in UTC, using the same
                                // one-second window.
                                List<MetaNativeScheduleRecord> native = ownership.Records.Where(r => r.Platform == "Instagram" && r.AccountId == identity.InstagramId && r.NativePostId == action.RemoteId && r.ScheduledUtc.HasValue && Math.Abs((r.ScheduledUtc.Value - action.OldUtc.Value.ToUniversalTime()).TotalSeconds) < 1).ToList();
                                // Only the exact native control can support a reviewed caption rewrite.
                                if (native.Count != 1 || string.IsNullOrWhiteSpace(native[0].Caption)) continue;
                                // The old id is kept so dependents that point at it can be
                                // relinked after the id changes.
                                string oldId = action.Id;
                                // The caption must be set before the id is recomputed, because the
                                // id derives from the action's content; the reverse order would
                                // leave a stale id.
                                action.OriginalCaption = native[0].Caption; action.Id = UnifiedScheduleCorrection.ActionId(action);
                                // Placement dependencies are part of the same preparation. A changed caption
                                // deterministically changes every dependent capacity-report identifier.
                                foreach (var dependent in plan.Actions.Where(a => a.DependsOnActionId == oldId)) { dependent.DependsOnActionId = action.Id; dependent.Id = UnifiedScheduleCorrection.ActionId(dependent); }
                                // This provisional block means every continue below leaves the
                                // action blocked with this reason rather than a stale one from the
                                // first pass.
                                action.Status = "Blocked"; action.BlockedReason = "The exact native Instagram source requires current control and time verification.";
                                // Any failure other than cancellation blocks just this action with
                                // the exception message, so one bad candidate does not abort the
                                // plan; cancellation is rethrown to stop the whole preparation.
                                try {
                                    if (!await host.VerifyCandidate(action, token)) continue;
                                    // The capability is resolved from the host's own adapter and
                                    // must allow schedule updates; a null or read-only result
                                    // leaves the action blocked.
                                    UnifiedCorrectionCapability instagram = InstagramCorrectionComposition.CapabilityFor(new[] { host.Adapter() }, action);
                                    if (instagram == null || !instagram.UpdateSchedule) continue;
                                    action.Status = "Prepared"; action.BlockedReason = null;
                                    // The capability joins the shared list only for actions that
                                    // reach Prepared.
                                    action.RequiredAction = "Review this exact linked Instagram copy and target. Native controls and original time are verified; the target day and protected local reservations are refreshed before applying."; capabilities.Add(instagram);
                                } catch (OperationCanceledException) { throw; } catch (Exception exception) { action.Status = "Blocked"; action.BlockedReason = exception.Message; }
                            }
                            // Ids are sorted before hashing, so reordering actions leaves the plan
                            // id unchanged while any changed action id, such as one from a caption
                            // rewrite, changes it.
                            plan.Id = UnifiedScheduleCorrection.Hash(workspace + "|" + plan.FromDate + "|" + plan.ThroughDate + "|" + string.Join("|", plan.Actions.Select(a => a.Id).OrderBy(x => x)));
                            // Actions with a status other than Prepared or Blocked are counted in
                            // neither figure.
                            plan.Summary = plan.Actions.Count(a => a.Status == "Prepared") + " reviewable supported changes · " + plan.Actions.Count(a => a.Status == "Blocked") + " need verification. No posts changed.";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds at most one Facebook correction, and only when the filter allows Facebook, the test
        /// policy file exists, a broker config and identity load, a policy loads for that page at
        /// the current time, and an existing capability can both read and update that page's
        /// schedule.
        /// </summary>
        async Task AddDisposableFacebookCorrection(AppState snapshot, string workspace, string zone, string platformFilter, UnifiedCorrectionPlan plan, List<UnifiedCorrectionCapability> capabilities, CancellationToken token) {
            if (platformFilter == "All platforms" || platformFilter == "Facebook") {
                string browserProfileRoot = System.IO.Path.Combine(Store.DataDirectory, "browser-profiles");
                if (System.IO.File.Exists(System.IO.Path.Combine(browserProfileRoot, "facebook-native-test-policy.json"))) {
                    MetaBrokerConfig broker = MetaConnectionSettings.LoadConfig(workspace);
                    if (broker != null) {
                        MetaConnectionClient client = new MetaConnectionClient(broker, System.IO.Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false);
                        MetaReadIdentity identity = client.GetIdentity(workspace);
                        if (identity != null) {
                            FacebookDisposablePolicy policy = FacebookDisposablePolicy.Load(browserProfileRoot, workspace, identity.PageId, DateTime.UtcNow);
                            if (policy != null && capabilities.Any(c => c.Platform == "Facebook" && c.AccountId == policy.PageId && c.ReadSchedule && c.UpdateSchedule)) {
                                MetaPageGrant grant = await client.GetFacebookPublishingGrantAsync(workspace, token);
                                // A publishing grant for a different page stops the method without
                                // touching the plan.
                                if (grant.PageId == policy.PageId)
                                {
                                    var live = await new FacebookVideoScheduleWriter(new MetaBrokerHttpTransport(), broker.GraphVersion).ReadAsync(grant, policy.VideoId, token);
                                    // The live video must be the policy's video on the policy's
                                    // page, unpublished, not Failed, and scheduled in the future
                                    // with a time of UTC kind; a Local or Unspecified time is
                                    // rejected even if it lies ahead.
                                    if (live.PageId == policy.PageId && live.VideoId == policy.VideoId && live.Published == false && live.ScheduledUtc.HasValue && live.ScheduledUtc.Value.Kind == DateTimeKind.Utc && live.ScheduledUtc.Value > DateTime.UtcNow && live.Status != "Failed") {
                                        // The correction starts blocked, taking its old time from
                                        // the live readback and its target from the policy.
                                        UnifiedCorrectionAction correction = new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = "Facebook", AccountId = policy.PageId, RemoteId = policy.VideoId, ObservationKey = "facebook-disposable:" + policy.NativePostId, Kind = "ScheduleUpdate", Title = policy.Caption, OriginalCaption = policy.Caption, OldUtc = live.ScheduledUtc, NewUtc = policy.TargetUtc, ObservedUtc = live.ObservedUtc, Status = "Blocked", BlockedReason = "The disposable Facebook target day needs native capacity verification.", RequiredAction = "Disposable Facebook test only. Review the exact existing copy and later target; fresh native capacity and old-time readback are required before editing." };
                                        // Only the capacity check can move the correction to
                                        // Prepared; otherwise it stays blocked with the reason
                                        // above.
                                        bool ready = await FacebookScheduleApplicable(snapshot, workspace, zone, correction, token);
                                        if (ready) { correction.Status = "Prepared"; correction.BlockedReason = null; }
                                        // The id is computed only after status and every field are
                                        // final.
                                        correction.Id = UnifiedScheduleCorrection.ActionId(correction);
                                        // Any earlier schedule update for the same Facebook video
                                        // is removed so the plan holds just this one.
                                        plan.Actions.RemoveAll(a => a.Platform == "Facebook" && a.AccountId == correction.AccountId && a.RemoteId == correction.RemoteId && a.Kind == "ScheduleUpdate");
                                        plan.Actions.Add(correction);
                                        // Rehashed the same way as the Instagram pass, since an
                                        // action was replaced and added.
                                        plan.Id = UnifiedScheduleCorrection.Hash(workspace + "|" + plan.FromDate + "|" + plan.ThroughDate + "|" + string.Join("|", plan.Actions.Select(a => a.Id).OrderBy(x => x)));
                                        plan.Summary = plan.Actions.Count(a => a.Status == "Prepared") + " reviewable supported changes. The exact disposable Facebook test is included; no posts changed.";
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null at each failed precondition: missing policy file, no broker config, no
        /// identity, an invalid page and Instagram binding, no page id from the browser, or a
        /// policy the host loader rejects.
        /// </summary>
        async Task<InstagramDisposableHost> LoadDisposableInstagramHost(string workspace, string zone, CancellationToken token) {
            string browserProfileRoot = System.IO.Path.Combine(Store.DataDirectory, "browser-profiles");
            if (!System.IO.File.Exists(System.IO.Path.Combine(browserProfileRoot, "instagram-native-test-policy.json"))) return null;
            MetaBrokerConfig broker = MetaConnectionSettings.LoadConfig(workspace);
            if (broker == null) return null;
            MetaConnectionClient client = new MetaConnectionClient(broker, System.IO.Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false);
            MetaReadIdentity identity = client.GetIdentity(workspace);
            if (identity == null || !MetaNativeScheduleEvidence.ValidBinding(workspace, identity.PageId, identity.InstagramId)) return null;
            var host = await BrowserClient().SendAsync("openMetaTools", workspace, "Facebook", null, token);
            // A missing or non-enumerable "pages" value gives an empty list, and items that are
            // not dictionaries are dropped.
            List<Dictionary<string, object>> pages = host.TryGetValue("pages", out var pageObject) && pageObject is System.Collections.IEnumerable ? (pageObject as System.Collections.IEnumerable).Cast<object>().OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
            // The first non-blank page id wins; if none is found the method returns null.
            string page = pages.Select(p => InspectionText(p, "pageId")).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
            if (page == null) return null;
            InstagramDisposableHost testHost = InstagramDisposableHost.Load(browserProfileRoot, workspace, identity.InstagramId, identity.PageId, zone, page, BrowserClient(), DateTime.UtcNow);
            // The refresh callback ignores its action argument and always refreshes with the
            // workspace, zone, page and ids captured here.
            if (testHost != null) testHost.SetCapacityRefresh((action, ct) => RefreshInstagramPlannerProof(workspace, zone, page, identity.InstagramId, identity.PageId, ct));
            return testHost;
        }
    }
}
