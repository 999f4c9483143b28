/*
 * Proves which time zone the Facebook planner uses by matching schedule evidence against live
 * data. It checks the evidence, the stored Meta config, the connected identity and the publishing
 * grant, then tries each candidate post in turn. For each candidate it resolves the post in the
 * browser, reads its schedule from the Graph API and calibrates against the planner, with a second
 * try through a matching planner card. Failures end in null and leave only short diagnostic codes.
 * A second scope holds the workspace and platform filter that the per-platform schedule refresh
 * steps share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the first proof any candidate yields, or null. Each early exit sends one code to
        /// the diagnostic sink, so a caller can see why no proof came back.
        /// </summary>
        private async Task<MetaPlannerTimeZoneProof> ReadFacebookPlannerTimeZoneProof(string workspace, string browserPage, MetaNativeScheduleEnvelope evidence, string zone, CancellationToken token, Action<string> diagnostic = null, string preferredNativeId = null)
        {
            PlannerProofScope context = new PlannerProofScope();
            context.evidence = evidence;
            context.diagnostic = diagnostic;
            Action<string> log = context.Log;
            // The evidence must be bound to this workspace; a null envelope is rejected the same
            // way.
            if (context.evidence == null || context.evidence.WorkspaceId != workspace)
            {
                log("SOURCE_BINDING_INVALID");
                return null;
            }

            MetaBrokerConfig config = MetaConnectionSettings.LoadConfig(workspace);
            if (config == null)
            {
                log("META_CONFIG_MISSING");
                return null;
            }

            MetaConnectionClient client = new MetaConnectionClient(config, Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false);
            context.identity = client.GetIdentity(workspace);
            // The connected account must still be the Page and Instagram account the evidence was
            // taken from, and it must be able to publish.
            if (context.identity == null || context.identity.PageId != context.evidence.PageId || context.identity.InstagramId != context.evidence.InstagramId || !client.HasPublishingPermission(workspace))
            {
                log("META_IDENTITY_OR_PERMISSION");
                return null;
            }

            // When the evidence carries a range, the planner comes from that range's observation;
            // otherwise the envelope's own planner is used.
            context.planner = context.evidence.Range == null ? context.evidence.Planner : context.evidence.Range.Observation;
            if (context.planner == null || context.planner.Cards == null)
            {
                log("REFERENCE_PLANNER_MISSING");
                return null;
            }

            // Records are grouped by native post id and only ids seen once survive. If two stored
            // records share an id, both are dropped, so an ambiguous post never becomes a
            // candidate.
            List<MetaNativeScheduleRecord> stored = context.evidence.Records
                .Where(context.IsPageRecord)
                .GroupBy(record => record.NativePostId)
                .Where(group => group.Count() == 1)
                .Select(group => group.First())
                .ToList();
            List<MetaPlannerCardObservation> fresh = context.planner.Cards.Where(context.IsCandidateCard).ToList();
            List<MetaNativeScheduleRecord> candidates = FacebookPlannerTimeZoneCalibration.Candidates(stored, fresh, context.identity.PageId, preferredNativeId);
            // Here cards counts every Facebook card, while fresh counts only those still scheduled
            // or unknown. Comparing the two shows how many the kind filter removed.
            log(string.Concat(new object[]
            {
                "REFERENCE_COUNTS readable=", context.planner.Readable,
                ", traversed=", context.planner.RenderedTraversalVerified,
                ", stored=", stored.Count,
                ", cards=", context.planner.Cards.Count(card => card.Platform == "Facebook"),
                ", fresh=", fresh.Count,
                ", candidates=", candidates.Count
            }));
            // An empty list is visible as candidates=0 in the counts line, so no separate code is
            // logged.
            if (candidates.Count == 0)
            {
                return null;
            }

            // The grant is fetched once for all candidates, and its Page must be the identity's
            // Page.
            MetaPageGrant grant = await client.GetFacebookPublishingGrantAsync(workspace, token);
            if (grant.PageId != context.identity.PageId)
            {
                log("GRANT_ACCOUNT_CHANGED");
                return null;
            }

            FacebookVideoScheduleWriter writer = new FacebookVideoScheduleWriter(new MetaBrokerHttpTransport(), config.GraphVersion);
            // Candidates are tried in order, and cancellation is checked before each one.
            foreach (MetaNativeScheduleRecord candidate in candidates)
            {
                token.ThrowIfCancellationRequested();
                // The stage value names the step that threw, so a failure is logged as, for
                // example, GRAPH_READ_FAILED_HttpRequestException.
                string stage = "NATIVE_RESOLVER";
                try
                {
                    Dictionary<string, object> inspection = await BrowserClient().ResolveFacebookPostAsync(workspace, browserPage, context.identity.PageId, candidate.NativePostId, token);
                    string videoId = InspectionText(inspection, "videoId");
                    // A null id is treated as empty and fails the pattern. Only 10 to 30 digits
                    // pass; any other candidate is skipped.
                    if (!Regex.IsMatch(videoId ?? "", "^[0-9]{10,30}$"))
                    {
                        log("NATIVE_CANONICAL_ID_UNAVAILABLE");
                        continue;
                    }

                    log("NATIVE_RESOLVER_OK");
                    stage = "GRAPH_READ";
                    FacebookScheduleObservation observation = await writer.ReadAsync(grant, videoId, token);
                    // The exact flag is only logged. Prove receives the observation whether or not
                    // it is exact.
                    bool exact = observation != null
                        && observation.PageId == context.identity.PageId
                        && observation.VideoId == videoId
                        && observation.Published == false
                        && observation.ScheduledUtc.HasValue;
                    log("GRAPH_READ exact=" + exact);

                    stage = "CALIBRATION";
                    MetaPlannerTimeZoneProof proof = FacebookPlannerTimeZoneCalibration.Prove(context.evidence, workspace, context.identity.PageId, context.identity.InstagramId, zone, inspection, observation, DateTime.UtcNow, log);
                    // This is the fallback when calibration fails but the Graph API has a
                    // scheduled time. It converts that time into the zone and looks for a fresh
                    // card at that local date and clock.
                    if (proof == null && observation != null && observation.ScheduledUtc.HasValue)
                    {
                        PlannerSlotScope slot = new PlannerSlotScope();
                        slot.scope = context;
                        // An unknown zone id throws here, which the general catch logs as
                        // CALIBRATION_FAILED_TimeZoneNotFoundException.
                        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(observation.ScheduledUtc.Value, TimeZoneInfo.FindSystemTimeZoneById(zone));
                        slot.localDate = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        // The "h:mm tt" format gives an hour with no leading zero. For example,
                        // 21:05 local becomes "9:05 PM", the form MatchesSlot normalises card text
                        // to.
                        slot.localTime = local.ToString("h:mm tt", CultureInfo.InvariantCulture);
                        List<MetaPlannerCardObservation> matches = fresh.Where(slot.MatchesSlot).ToList();
                        // If no card or several cards match, the proof stays null and the next
                        // candidate is tried.
                        if (matches.Count == 1)
                        {
                            stage = "PLANNER_IDENTITY";
                            MetaPlannerCardObservation card = matches[0];
                            // The planner identity is stored in the inspection so the second Prove
                            // sees it. The Graph API is then read again, so the proof uses a
                            // schedule read after the planner step.
                            inspection["plannerIdentity"] = await BrowserClient().ResolveFacebookPlannerPostAsync(workspace, browserPage, context.identity.InstagramId, context.identity.PageId, candidate.NativePostId, card.Date, card.Caption, card.TimeText, token);
                            log("PLANNER_IDENTITY_READ");
                            observation = await writer.ReadAsync(grant, videoId, token);
                            proof = FacebookPlannerTimeZoneCalibration.Prove(context.evidence, workspace, context.identity.PageId, context.identity.InstagramId, zone, inspection, observation, DateTime.UtcNow, log);
                        }
                    }

                    if (proof != null)
                    {
                        log("CALIBRATION_VERIFIED");
                        return proof;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown, so it ends the whole search instead of moving on
                    // to the next candidate.
                    throw;
                }
                catch (Exception ex)
                {
                    // A bracketed FB_IDENTITY marker in the message, optionally ending in
                    // _TIMEOUT, is logged as it is. Any other exception is logged by stage and
                    // type, and the loop goes on.
                    Match marker = Regex.Match(ex.Message ?? "", "\\[(FB_IDENTITY_(?:NAVIGATE|SEARCH_SEED|SEARCH_ID|SEARCH_RESULT|SELECT_RESULT|SELECTED_PROOF|OPEN_MENU|COPY_LINK|COPY_ACK|IDENTITY_CHANGED|PASTE_LINK|COPIED_LINK_INVALID|PLANNER_NAVIGATE|PLANNER_WEEK|PLANNER_CANDIDATE|PLANNER_LOCATOR|PLANNER_OPEN|PLANNER_DETAIL)(?:_TIMEOUT)?)\\]");
                    log(marker.Success ? marker.Groups[1].Value : stage + "_FAILED_" + ex.GetType().Name);
                }
            }

            // Reached only when every candidate was skipped, failed or gave no proof.
            return null;
        }

        /// <summary>
        /// Closure of ReadFacebookPlannerTimeZoneProof: the evidence, the log sink and the
        /// identity and planner read from it.
        /// </summary>
        private sealed class PlannerProofScope
        {
            public MetaNativeScheduleEnvelope evidence;
            public Action<string> diagnostic;
            public MetaReadIdentity identity;
            public MetaPlannerObservation planner;
            /// <summary>
            /// Codes are dropped when no diagnostic sink was given.
            /// </summary>
            public void Log(string code) => diagnostic?.Invoke(code);
            // Stored Facebook records of this Page that carry a native post id, as Candidates
            // takes them.
            public bool IsPageRecord(MetaNativeScheduleRecord r) =>
                r != null && r.Platform == "Facebook" && r.AccountId == identity.PageId && !string.IsNullOrWhiteSpace(r.NativePostId);
            // Facebook cards that can still be a scheduled post, the kinds Prove accepts.
            public bool IsCandidateCard(MetaPlannerCardObservation c) =>
                c != null && c.Platform == "Facebook" && (c.Kind == "scheduled" || c.Kind == "unknown");
        }

        /// <summary>
        /// Per-candidate closure: the Graph time in the proof's zone, as planner date and clock.
        /// </summary>
        private sealed class PlannerSlotScope
        {
            public PlannerProofScope scope;
            public string localDate;
            public string localTime;
            // The clock is compared with whitespace collapsed and a leading zero dropped, so
            // "09:05 PM" matches "9:05 PM".
            public bool MatchesSlot(MetaPlannerCardObservation c) =>
                c.Date == localDate && Regex.Replace(c.TimeText ?? "", "\\s+", " ").Trim().TrimStart('0') == localTime;
        }

        /// <summary>
        /// Shared state for the per-platform refresh steps: the workspace, the platform filter and
        /// the delegate that decides whether Facebook reconciliation runs.
        /// </summary>
        private sealed class ScheduleRefreshScope
        {
            /// <summary>
            /// RefreshMetaAsync consults this delegate, not Includes, when it decides whether to
            /// reconcile Facebook.
            /// </summary>
            public Func<string, bool> include;
            public string workspace;
            public string scope;
            public IEnumerable<string> selected;

            public bool Includes(string platform)
            {
                // An explicit selection takes precedence. Without one, the scope string decides
                // through IncludesSchedulePlatform.
                return selected == null ? MainWindow.IncludesSchedulePlatform(scope, platform) : selected.Contains(platform);
            }

            public async Task SyncYouTubeAsync(CancellationToken ct)
            {
                // A workspace with no YouTube identity is skipped silently.
                if (AccountConnections.GetIdentity(workspace, "YouTube") == null)
                {
                    return;
                }

                await AccountConnections.SyncYouTubeAsync(workspace, ct);
            }

            public async Task RefreshMetaAsync(CancellationToken ct)
            {
                // A missing config or identity makes the Meta refresh a silent no-op.
                MetaBrokerConfig config = MetaConnectionSettings.LoadConfig(workspace);
                if (config == null)
                {
                    return;
                }

                MetaConnectionClient client = new MetaConnectionClient(config, Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false);
                if (client.GetIdentity(workspace) == null)
                {
                    return;
                }

                MetaReadSnapshot current = await client.ReadAsync(workspace, ct);
                // Cancellation is checked after the read and before any snapshot is loaded or
                // saved.
                ct.ThrowIfCancellationRequested();
                // The prior snapshot is loaded before SaveCurrentRead runs, so reconciliation
                // compares this read with the state from ahead of this save.
                MetaReadSnapshot previous = include("Facebook") ? MetaConnectionSettings.LoadSnapshot(workspace) : null;
                client.SaveCurrentRead(workspace, current, null);
                // Reconciliation needs both Facebook in the filter and a non-blank Page id in the
                // new read.
                if (include("Facebook") && current.Identity != null && !string.IsNullOrWhiteSpace(current.Identity.PageId))
                {
                    NativeScheduleObservations.ReconcileFacebook(workspace, current.Identity.PageId, current, previous);
                }
            }

            public async Task RefreshTikTokAsync(CancellationToken ct)
            {
                // The config takes only its broker origin from the workspace settings.
                TikTokConnectionConfig config = new TikTokConnectionConfig();
                config.BrokerOrigin = TikTokConnectionSettings.Load(workspace);
                TikTokConnectionClient client = new TikTokConnectionClient(config, Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
                if (client.GetIdentity(workspace) == null)
                {
                    return;
                }

                // The result is not used here; only the client's own handling of the read remains.
                await client.ReadPublishedAsync(workspace, ct);
            }
        }
    }
}
