/*
 * Keeps one encrypted journal per workspace, holding the current reviewed correction plan and the
 * latest outcome for each action, and runs selected plan actions through platform adapters. Every
 * public operation opens an exclusive lock file for the workspace, loads the journal, changes it
 * and saves it through a temp file and replace. Any other caller therefore fails to open the lock
 * instead of interleaving. Plans enter through SavePlan, SaveCalendarMove,
 * SaveHealthPlanWithRecovery or RetargetReviewedAction. Run, used by the execute and verify entry
 * points, accepts only a plan whose Id matches the saved one. An Applying record is saved before
 * any dispatch, so an interrupted run is read back later rather than resent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class UnifiedCorrectionCoordinator
    {
        /// <summary>
        /// Resolved to an absolute path once, so later changes to the process working directory do
        /// not move the journals.
        /// </summary>
        readonly string root;
        public UnifiedCorrectionCoordinator(string directory) { root = Path.GetFullPath(directory); }
        /// <summary>
        /// Rejects null or blank names, names longer than 128 characters, and names with any
        /// control character.
        /// </summary>
        static void Owner(string w) { if (string.IsNullOrWhiteSpace(w) || w.Length > 128 || w.Any(char.IsControl)) throw new ArgumentException("A valid workspace is required."); }
        /// <summary>
        /// The file name comes from a hash of the workspace, so the raw workspace text never
        /// appears in a path.
        /// </summary>
        string PathFor(string w) { Owner(w); return Path.Combine(root, UnifiedScheduleCorrection.Hash(w) + ".vault"); }
        /// <summary>
        /// Used as DPAPI entropy, so a journal decrypts only with the same workspace string as well
        /// as the same Windows user.
        /// </summary>
        byte[] Entropy(string w) { return Encoding.UTF8.GetBytes("M&M|UnifiedCorrections|" + w); }
        /// <summary>
        /// The returned stream is the lock itself: FileShare.None makes any second open fail until
        /// it is disposed. Every Load and Save below runs inside it.
        /// </summary>
        FileStream Lease(string w) { Directory.CreateDirectory(root); return new FileStream(PathFor(w) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        UnifiedCorrectionJournal Load(string w)
        {
            var path = PathFor(w);
            if (!File.Exists(path)) return new UnifiedCorrectionJournal { WorkspaceId = w };
            UnifiedCorrectionJournal j;
            try {
                j = Json().Deserialize<UnifiedCorrectionJournal>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(w), DataProtectionScope.CurrentUser)));
                // A decrypted journal must name this workspace, have a Records list, contain only
                // records for this workspace, and hold at most 10000 records.
                if (j == null || j.WorkspaceId != w || j.Records == null || j.Records.Any(r => r.WorkspaceId != w) || j.Records.Count > 10000) throw new Exception();
                if (j.Plan != null) ValidatePlan(j.Plan, w);
            } catch { throw new InvalidOperationException("Schedule recovery records cannot be read. Existing records were preserved; do not resend changes."); }
            return j;
        }
        void Save(UnifiedCorrectionJournal data)
        {
            // The random temp name keeps two saves from ever writing the same temp file.
            var path = PathFor(data.WorkspaceId); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(data)), Entropy(data.WorkspaceId), DataProtectionScope.CurrentUser);
            try {
                // Flush(true) forces the bytes to disk before the replace, so the swapped-in file
                // is complete.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedBytes, 0, protectedBytes.Length); stream.Flush(true); }
                // An existing journal is swapped atomically and its previous content is kept as
                // .bak. A first save simply moves the temp file into place.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        static void ValidatePlan(UnifiedCorrectionPlan p, string w)
        {
            Owner(w);
            // Each action's Id must equal the ActionId recomputed from its contents, so any edited
            // field makes the plan fail. Ids must also be distinct, and a plan may hold at most
            // 5000 actions.
            if (p == null || p.WorkspaceId != w || p.Actions == null || p.Actions.Count > 5000 || p.Actions.Any(a => a == null || a.WorkspaceId != w || a.Id != UnifiedScheduleCorrection.ActionId(a)) || p.Actions.Select(a => a.Id).Distinct().Count() != p.Actions.Count) throw new ArgumentException("The reviewed plan identity or action contents changed.");
        }
        public void SavePlan(UnifiedCorrectionPlan plan)
        {
            ValidatePlan(plan, plan.WorkspaceId);
            // A plan with a different Id may not replace the saved one while any record is
            // unfinished; a plan with the same Id overwrites freely. The plan is stored as a JSON
            // round-trip copy, not the caller's object.
            using (Lease(plan.WorkspaceId)) { var current = Load(plan.WorkspaceId); if (current.Plan != null && current.Plan.Id != plan.Id && current.Records.Any(r => r.Status == "Applying" || r.Status == "NeedsVerification" || r.Status == "CleanupPending")) throw new InvalidOperationException("Verify unfinished changes before replacing the reviewed plan."); current.Plan = Json().Deserialize<UnifiedCorrectionPlan>(Json().Serialize(plan)); Save(current); }
        }
        /// <summary>Saves only the selected drag's verified target while preserving other unfinished reviews.</summary>
        public UnifiedCorrectionPlan SaveCalendarMove(UnifiedCorrectionPlan single)
        {
            ValidatePlan(single, single.WorkspaceId);
            if (single.Actions.Count != 1 || single.Actions[0].Kind != "ScheduleUpdate") throw new ArgumentException("Select a single schedule change.");
            var move = single.Actions[0];
            using (Lease(single.WorkspaceId)) {
                // With no saved plan, the single-move plan itself becomes the saved plan.
                var current = Load(single.WorkspaceId); var plan = current.Plan ?? single;
                // A different action on the same post with unfinished work blocks any new time for
                // that post.
                if (current.Records.Any(r => r.Platform == move.Platform && r.AccountId == move.AccountId && r.RemoteId == move.RemoteId && r.ActionId != move.Id && (r.Status == "Applying" || r.Status == "NeedsVerification" || r.Status == "CleanupPending"))) throw new InvalidOperationException("Verify the unfinished change on this post before choosing another time.");
                if (current.Plan != null) {
                    // Repeating the same drag returns the saved plan without writing anything.
                    if (plan.Actions.Any(a => a.Id == move.Id)) return plan;
                    // Every earlier schedule update for the same post is replaced by this move.
                    // For example, a first drag to 10:00 followed by a drag to 11:00 leaves only
                    // the 11:00 action.
                    var superseded = new HashSet<string>(plan.Actions.Where(a => a.Platform == move.Platform && a.AccountId == move.AccountId && a.RemoteId == move.RemoteId && a.Kind == "ScheduleUpdate").Select(a => a.Id), StringComparer.Ordinal);
                    if (plan.Actions.Any(a => superseded.Contains(a.DependsOnActionId))) throw new InvalidOperationException("A reviewed correction depends on this release. Edit its target in Check & fix schedules first.");
                    plan.Actions.RemoveAll(a => superseded.Contains(a.Id)); plan.Actions.Add(move);
                }
                // The Id is a hash of the workspace and the sorted action ids, so the same set of
                // actions always yields the same Id whatever its order.
                plan.Id = UnifiedScheduleCorrection.Hash(single.WorkspaceId + "|" + string.Join("|", plan.Actions.Select(a => a.Id).OrderBy(id => id, StringComparer.Ordinal)));
                ValidatePlan(plan, single.WorkspaceId); current.Plan = plan; Save(current); return plan;
            }
        }
        public UnifiedCorrectionPlan LoadPlan(string workspace) { using (Lease(workspace)) return Load(workspace).Plan; }
        public List<UnifiedCorrectionOutcome> ReadOutcomes(string workspace) { using (Lease(workspace)) return Load(workspace).Records; }

        static bool Unfinished(string status) { return status == "Applying" || status == "NeedsVerification" || status == "CleanupPending"; }
        /// <summary>Validates and durably reconciles a reviewed plan under the workspace lease.</summary>
        public UnifiedCorrectionPlan SaveHealthPlanWithRecovery(UnifiedCorrectionPlan plan)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            ValidatePlan(plan, plan.WorkspaceId);
            using (Lease(plan.WorkspaceId)) {
                var journal = Load(plan.WorkspaceId);
                var safeJson = Json();
                // Copy the review deeply before merging with the last reconciled journal.
                var reviewed = safeJson.Deserialize<UnifiedCorrectionPlan>(safeJson.Serialize(plan));
                var actions = reviewed.Actions.ToDictionary(a => a.Id, StringComparer.Ordinal);
                // These are the saved plan's actions, used to restore in-flight work that the new
                // review dropped or changed.
                var recovered = (journal.Plan == null ? new List<UnifiedCorrectionAction>() : journal.Plan.Actions).ToDictionary(a => a.Id, StringComparer.Ordinal);
                var outcomes = journal.Records.ToDictionary(r => r.ActionId, StringComparer.Ordinal);
                // An action is pending if its record is unfinished, or if its saved copy is
                // unfinished and it has no record at all.
                var pending = new HashSet<string>(journal.Records.Where(r => Unfinished(r.Status)).Select(r => r.ActionId));
                foreach (var action in recovered.Values) if (!outcomes.ContainsKey(action.Id) && Unfinished(action.Status)) pending.Add(action.Id);
                // Recovery is authoritative: keep every unfinished action the user saved, even if a
                // later review no longer includes it. Never silently erase a possibly mutated action.
                foreach (var id in pending) {
                    UnifiedCorrectionAction inc;
                    // The saved copy takes precedence over the reviewed one, so new edits to an
                    // action that may be in flight are discarded.
                    if (!recovered.TryGetValue(id, out inc) && !actions.TryGetValue(id, out inc)) throw new InvalidOperationException("A pending change is missing its saved details. The earlier review has been preserved.");
                    UnifiedCorrectionOutcome o;
                    // The recorded outcome must still name the same workspace, platform, account
                    // and remote post.
                    if (outcomes.TryGetValue(id, out o) && (inc.WorkspaceId != o.WorkspaceId || inc.Platform != o.Platform || inc.AccountId != o.AccountId || inc.RemoteId != o.RemoteId)) throw new InvalidOperationException("The pending change belongs to a different post. The earlier review has been preserved.");
                    actions[id] = inc;
                }
                // Recovery and reviewed dependencies remain authoritative together.
                var work = new Queue<UnifiedCorrectionAction>(actions.Values);
                while (work.Count > 0) {
                    var action = work.Dequeue(); var dep = action.DependsOnActionId;
                    // Missing prerequisites are pulled in transitively. If B depends on A and A is
                    // only in the saved plan, A is added and queued so its own dependency is
                    // checked too.
                    if (string.IsNullOrWhiteSpace(dep) || actions.ContainsKey(dep)) continue;
                    UnifiedCorrectionAction depAction; UnifiedCorrectionOutcome depOutcome;
                    // A verified prerequisite is already reflected in its fresh observation.
                    if (!recovered.TryGetValue(dep, out depAction)) { if (outcomes.TryGetValue(dep, out depOutcome) && depOutcome.Status == "Verified") continue; throw new InvalidOperationException("A required earlier change is missing. The saved review has been preserved."); }
                    actions.Add(dep, depAction); work.Enqueue(depAction);
                }
                var unfinishedLinks = new HashSet<Tuple<string, string, string>>();
                foreach (var action in actions.Values) {
                    UnifiedCorrectionOutcome recordedOutcome;
                    if (outcomes.TryGetValue(action.Id, out recordedOutcome)) {
                        if (action.Platform != recordedOutcome.Platform || action.AccountId != recordedOutcome.AccountId || action.RemoteId != recordedOutcome.RemoteId) throw new InvalidOperationException("The saved result does not match this platform post.");
                        // The recorded status wins when it is unfinished or Verified, or when the
                        // action is finished. A FailedNotSent record is applied only to an action
                        // that is not Blocked and has no BlockedReason.
                        if (Unfinished(recordedOutcome.Status) || recordedOutcome.Status == "Verified" || (!Unfinished(action.Status) && (recordedOutcome.Status != "FailedNotSent" || (action.Status != "Blocked" && string.IsNullOrWhiteSpace(action.BlockedReason))))) { action.Status = recordedOutcome.Status; action.RequiredAction = recordedOutcome.Message; if (recordedOutcome.Status == "Verified") action.BlockedReason = null; }
                    }
                    if (Unfinished(action.Status) && !string.IsNullOrWhiteSpace(action.RemoteId)) unfinishedLinks.Add(Tuple.Create(action.Platform, action.AccountId, action.RemoteId));
                }
                // Every other non-verified, finished action on a post with unfinished work becomes
                // Blocked. This stops a second change to that post from being started.
                foreach (var action in actions.Values) if (!Unfinished(action.Status) && action.Status != "Verified" && unfinishedLinks.Contains(Tuple.Create(action.Platform, action.AccountId, action.RemoteId))) { action.Status = "Blocked"; action.BlockedReason = "Verify the unfinished change on this post first."; }
                reviewed.Actions = actions.Values.ToList();
                // The Id covers the workspace, date range, scope label and sorted action ids.
                // Action contents reach it only through their ids, which ValidatePlan ties to the
                // contents.
                reviewed.Id = UnifiedScheduleCorrection.Hash(safeJson.Serialize(new object[] { reviewed.WorkspaceId, "health", reviewed.FromDate, reviewed.ThroughDate, reviewed.ScopeLabel, actions.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray() }));
                ValidatePlan(reviewed, plan.WorkspaceId);
                journal.Plan = reviewed; Save(journal); return reviewed;
            }
        }

        /// <summary>Re-resolves an existing reviewed schedule action atomically under its workspace lease.</summary>
        public UnifiedCorrectionPlan RetargetReviewedAction(UnifiedCorrectionPlan reviewed, string actionId, DateTime localTime, string zone, bool lockedReplacement, DateTime nowUtc)
        {
            ValidatePlan(reviewed, reviewed.WorkspaceId);
            using (Lease(reviewed.WorkspaceId)) {
                var journal = Load(reviewed.WorkspaceId);
                // The new target is computed from the saved plan, not the caller's copy, and only
                // when the two Ids still match.
                if (journal.Plan == null || journal.Plan.Id != reviewed.Id) throw new InvalidOperationException("This review changed. Reopen it before choosing another time.");
                var updated = ManualCorrectionTarget.RetargetPlan(journal.Plan, actionId, localTime, zone, journal.Records, nowUtc, lockedReplacement);
                ValidatePlan(updated, reviewed.WorkspaceId); journal.Plan = updated; Save(journal); return updated;
            }
        }
        static bool MatchesOwner(UnifiedCorrectionAction a, UnifiedCorrectionObservation o, DateTime now, IUnifiedCorrectionAdapter adapter)
        {
            // More than one saved app job may join one release. The exact adapter supplies the same job id for this action; remote id alone is too weak.
            bool appJob = adapter is IAppJobCorrectionAdapter && (a.RemoteId ?? "").StartsWith("appjob:", StringComparison.Ordinal);
            // Which verified flag counts depends on the adapter. An app-job adapter with an
            // "appjob:" remote id needs LocalJobVerified and the AppScheduled status. A native
            // adapter needs NativeScheduleVerified, and any other adapter needs ApiVerified; both
            // need the Scheduled status. The observation must also be stamped within 5 minutes
            // before and 1 minute after now.
            if (o != null && (appJob ? o.LocalJobVerified : adapter is INativeScheduleCorrectionAdapter ? o.NativeScheduleVerified : o.ApiVerified) && o.WorkspaceId == a.WorkspaceId && o.Platform == a.Platform && o.AccountId == a.AccountId && o.RemoteId == a.RemoteId && o.ObservedUtc.Kind == DateTimeKind.Utc && o.ObservedUtc >= now.AddMinutes(-5) && o.ObservedUtc <= now.AddMinutes(1)) return appJob ? o.Status == "AppScheduled" : o.Status == "Scheduled";
            return false;
        }
        /// <summary>
        /// The comparison is order-sensitive, and a null list never matches.
        /// </summary>
        static bool SameTags(List<string> a, List<string> b) { return a != null && b != null && a.SequenceEqual(b); }
        static bool Expected(UnifiedCorrectionAction a, UnifiedCorrectionObservation o) {
            // An observation that names a replacement counts only once old-copy absence is
            // verified and its phase is Complete.
            if (!string.IsNullOrEmpty(o.ReplacementRemoteId) && (!o.OldAbsenceVerified || o.ReplacementPhase != "Complete")) return false;
            // A null ScheduledUtc or NewUtc never satisfies this nullable comparison.
            if (!a.NewUtc.HasValue || !(o.ScheduledUtc == a.NewUtc)) return false;
            // For metadata updates, every field listed in Fields must be in VerifiedFields and
            // must match its expected value.
            if (a.Kind == "MetadataUpdate") foreach (var f in a.Fields) { if (!o.VerifiedFields.Contains(f) || (f == "Title" && o.Title != a.ExpectedTitle) || (f == "Caption" && o.Caption != a.ExpectedCaption) || (f == "Tags" && !SameTags(o.Tags, a.ExpectedTags))) return false; }
            return true;
        }
        static bool Original(UnifiedCorrectionAction a, UnifiedCorrectionObservation o) {
            // This mirrors Expected but compares against OldUtc and the original metadata, and it
            // ignores replacement data.
            if (!a.OldUtc.HasValue || !(o.ScheduledUtc == a.OldUtc)) return false;
            if (a.Kind == "MetadataUpdate") foreach (var f in a.Fields) { if (!o.VerifiedFields.Contains(f) || (f == "Title" && o.Title != a.OriginalTitle) || (f == "Caption" && o.Caption != a.OriginalCaption) || (f == "Tags" && !SameTags(o.Tags, a.OriginalTags))) return false; }
            return true;
        }
        static string Identity(UnifiedCorrectionAction a) { return a.Platform + "|" + a.AccountId + "|" + a.RemoteId; }
        static bool Capability(UnifiedCorrectionAction a, IUnifiedCorrectionAdapter adapter) {
            var c = adapter == null ? null : adapter.Capability;
            // Any Kind other than ScheduleUpdate or MetadataUpdate yields false. Metadata updates
            // need every listed field in the adapter's MetadataFields.
            return c != null && c.Platform == a.Platform && c.AccountId == a.AccountId && c.ReadSchedule && ((a.Kind == "ScheduleUpdate" && c.UpdateSchedule) || (a.Kind == "MetadataUpdate" && c.UpdateMetadata && a.Fields.All(f => c.MetadataFields.Contains(f))));
        }
        UnifiedCorrectionOutcome Record(UnifiedCorrectionJournal j, UnifiedCorrectionAction a, string status, string message, UnifiedCorrectionObservation proof = null)
        { var o = new UnifiedCorrectionOutcome { ReplacementRemoteId = proof == null ? null : proof.ReplacementRemoteId, ReplacementPhase = proof == null ? null : proof.ReplacementPhase, ActionId = a.Id, WorkspaceId = a.WorkspaceId, Platform = a.Platform, AccountId = a.AccountId, RemoteId = a.RemoteId, Status = status, Message = message, UpdatedUtc = DateTime.UtcNow }; j.Records.RemoveAll(r => r.ActionId == a.Id); j.Records.Add(o); MergeOutcomes(j.Plan, new[] { o }); Save(j); return o; }
        public Task<UnifiedCorrectionExecutionResult> ExecuteReviewedAsync(UnifiedCorrectionPlan plan, IEnumerable<string> selectedActionIds, IEnumerable<IUnifiedCorrectionAdapter> adapters, bool explicitReview, CancellationToken cancellation)
        {
            if (!explicitReview) throw new InvalidOperationException("Explicit review and selection are required before applying platform changes.");
            return Run(plan, selectedActionIds, adapters, false, cancellation);
        }
        public Task<UnifiedCorrectionExecutionResult> VerifyOnlyAsync(UnifiedCorrectionPlan plan, IEnumerable<string> selectedActionIds, IEnumerable<IUnifiedCorrectionAdapter> adapters, CancellationToken cancellation) { return Run(plan, selectedActionIds, adapters, true, cancellation); }

        /// <summary>Checks only local move intents that an interrupted run left ambiguous.</summary>
        public async Task<UnifiedCorrectionExecutionResult> CheckInterruptedMovesAsync(UnifiedCorrectionPlan plan, IEnumerable<string> selectedIds, IEnumerable<IUnifiedCorrectionAdapter> adapters, CancellationToken token)
        {
            ValidatePlan(plan, plan.WorkspaceId);
            var ids = new HashSet<string>(selectedIds, StringComparer.Ordinal);
            // Replacement adapters are excluded, so this check never reads through one.
            var reachable = adapters.Where(a => a != null && !(a is IReplacementCorrectionAdapter)).ToList();
            var result = new UnifiedCorrectionExecutionResult();
            using (Lease(plan.WorkspaceId)) {
                var journal = Load(plan.WorkspaceId);
                if (journal.Plan == null || journal.Plan.Id != plan.Id) throw new InvalidOperationException("The schedule check changed. Run it again to see the latest result.");
                // Only in-place moves among the selected ids are examined. Everything else is left
                // out of the result.
                foreach (var action in journal.Plan.Actions.Where(a => ids.Contains(a.Id) && UnifiedScheduleCorrection.IsInPlaceMove(a))) {
                    token.ThrowIfCancellationRequested();
                    var outcome = journal.Records.FirstOrDefault(r => r.ActionId == action.Id && r.WorkspaceId == action.WorkspaceId && r.Platform == action.Platform && r.AccountId == action.AccountId && r.RemoteId == action.RemoteId);
                    // CleanupPending and finished records are skipped and left out of the result.
                    if (outcome == null || (outcome.Status != "Applying" && outcome.Status != "NeedsVerification")) continue;
                    var matches = reachable.Where(a => a.Capability.ReadSchedule && a.Capability.Platform == action.Platform && a.Capability.AccountId == action.AccountId && (!(a is IScopedUnifiedCorrectionAdapter) || ((IScopedUnifiedCorrectionAdapter)a).Supports(action))).ToList();
                    if (matches.Count != 1) continue; // No exact unique adapter: do not attempt another read or write.
                    var current = matches[0]; UnifiedCorrectionObservation observation;
                    try { observation = await current.ReadAsync(action, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; } catch { result.Outcomes.Add(outcome); continue; }
                    // The outcome is upgraded to Verified only when a fresh owner-matching
                    // readback shows the new target. Otherwise nothing is written.
                    if (MatchesOwner(action, observation, DateTime.UtcNow, current) && Expected(action, observation)) result.Outcomes.Add(Record(journal, action, "Verified", current is IAppJobCorrectionAdapter ? "MM checked the new time on the saved app schedule." : "The platform confirmed the new time."));
                    else result.Outcomes.Add(outcome);
                }
            }
            return result;
        }

        /// <summary>Executes a plan, then checks the same plan when it returns. A platform result is immediately read back.</summary>
        public async Task<UnifiedCorrectionExecutionResult> ExecuteAndCheckReviewedAsync(UnifiedCorrectionPlan plan, IList<string> ids, IList<IUnifiedCorrectionAdapter> adapters, CancellationToken token, bool routineOnly = false)
        {
            // Run and the later check each take their own lease, and the lease is not held between
            // them.
            var result = await Run(plan, ids, adapters, false, token, routineOnly).ConfigureAwait(false);
            var pending = result.Outcomes.Where(r => r.Status == "Applying" || r.Status == "NeedsVerification").Select(r => r.ActionId).ToList();
            if (pending.Count > 0 && !token.IsCancellationRequested)
            {
                var checkedSummary = await CheckInterruptedMovesAsync(plan, pending, adapters, token).ConfigureAwait(false);
                var updates = checkedSummary.Outcomes.ToDictionary(r => r.ActionId);
                // Outcomes the check returned replace Run's entries for the same actions; the rest
                // are kept as they are.
                result.Outcomes = result.Outcomes.Select(r => updates.ContainsKey(r.ActionId) ? updates[r.ActionId] : r).ToList();
            }
            var verified = result.Outcomes.Count(r => r.Status == "Verified");
            // Selected ids that produced no outcome, such as routine-only skips, are counted as
            // unprocessed. For example, 5 distinct ids and 3 outcomes produce "2 unprocessed".
            var skipped = ids.Distinct().Count() - result.Outcomes.Count;
            result.Summary = verified + " verified · " + (result.Outcomes.Count - verified) + " need attention" + (skipped > 0 ? " · " + skipped + " unprocessed" : "");
            return result;
        }

        async Task<UnifiedCorrectionExecutionResult> Run(UnifiedCorrectionPlan plan, IEnumerable<string> selected, IEnumerable<IUnifiedCorrectionAdapter> adapters, bool verifyOnly, CancellationToken cancellation, bool routineOnly = false)
        {
            ValidatePlan(plan, plan.WorkspaceId);
            var ids = new HashSet<string>(selected ?? Enumerable.Empty<string>());
            // An empty selection is refused, as is any id that is not in the caller's plan.
            if (ids.Count == 0 || ids.Any(id => !plan.Actions.Any(a => a.Id == id))) throw new ArgumentException("Select existing reviewed actions.");
            var reachable = (adapters ?? Enumerable.Empty<IUnifiedCorrectionAdapter>()).ToList();
            var result = new UnifiedCorrectionExecutionResult();
            using (Lease(plan.WorkspaceId)) {
                var journal = Load(plan.WorkspaceId);
                if (journal.Plan == null || journal.Plan.Id != plan.Id) throw new InvalidOperationException("Save this exact reviewed plan before applying or verifying it.");
                // A prerequisite must run before the destination release it makes possible.
                foreach (var action in journal.Plan.Actions.Where(a => ids.Contains(a.Id)).OrderBy(a => string.IsNullOrEmpty(a.DependsOnActionId) ? 0 : 1).ToList()) {
                    cancellation.ThrowIfCancellationRequested();
                    var prior = journal.Records.FirstOrDefault(r => r.ActionId == action.Id);
                    // Routine correction changes only a routine move that has no earlier outcome; an earlier
                    // outcome is reported as it stands and everything else is skipped.
                    if (routineOnly && (!UnifiedScheduleCorrection.IsRoutineMove(action, DateTime.UtcNow) || prior != null)) { if (prior != null) result.Outcomes.Add(prior); continue; }
                    // The first adapter matching the platform, account and, when scoped, Supports
                    // is used. Capability is checked separately below.
                    var adapter = reachable.FirstOrDefault(a => a.Capability.Platform == action.Platform && a.Capability.AccountId == action.AccountId && (!(a is IScopedUnifiedCorrectionAdapter) || ((IScopedUnifiedCorrectionAdapter)a).Supports(action)));
                    // In apply mode, a prior record that is in flight or Verified is reported as
                    // it stands, with no read.
                    if (!verifyOnly && prior != null && new[] { "Applying", "NeedsVerification", "CleanupPending", "Verified" }.Contains(prior.Status)) { result.Outcomes.Add(prior); continue; }
                    // The plan itself still marks this action as unfinished or Verified, so a
                    // record is written that asks for verification instead of a write.
                    if (!verifyOnly && (Unfinished(action.Status) || action.Status == "Verified")) { result.Outcomes.Add(Record(journal, action, action.Status == "CleanupPending" ? "CleanupPending" : "NeedsVerification", "Verify the existing operation before applying another change.")); continue; }
                    // If the prior record shows that work may already have happened, the action is
                    // recorded as NeedsVerification rather than Blocked.
                    if (action.Status == "Blocked" || adapter == null || (routineOnly && adapter is IReplacementCorrectionAdapter) || (!verifyOnly && !Capability(action, adapter)) || (verifyOnly && !adapter.Capability.ReadSchedule)) { result.Outcomes.Add(Record(journal, action, prior != null && (prior.Status == "Applying" || prior.Status == "NeedsVerification" || prior.Status == "CleanupPending" || prior.Status == "Verified") ? "NeedsVerification" : "Blocked", action.RequiredAction ?? "Connect an authorized adapter that can read, change and verify this exact operation.")); continue; }
                    // A dependent action runs only after its prerequisite has a Verified record.
                    if (!string.IsNullOrEmpty(action.DependsOnActionId) && !journal.Records.Any(r => r.ActionId == action.DependsOnActionId && r.Status == "Verified")) { result.Outcomes.Add(Record(journal, action, "Blocked", "Verify the prerequisite YouTube or destination schedule change first.")); continue; }
                    // The same prior statuses as above. In verify mode they continue to the read,
                    // and ambiguous also steers the catch toward NeedsVerification.
                    var ambiguous = prior != null && (prior.Status == "Applying" || prior.Status == "NeedsVerification" || prior.Status == "CleanupPending"); var complete = prior != null && prior.Status == "Verified";
                    if (!verifyOnly && (ambiguous || complete)) { result.Outcomes.Add(prior); continue; }
                    // In-flight work on the same post under another action blocks any write here.
                    if (!verifyOnly && journal.Records.Any(r => (r.Status == "Applying" || r.Status == "NeedsVerification" || r.Status == "CleanupPending") && r.Platform == action.Platform && r.AccountId == action.AccountId && r.RemoteId == action.RemoteId && r.ActionId != action.Id)) { result.Outcomes.Add(Record(journal, action, "Blocked", "Another operation on this video needs readback before any new change.")); continue; }
                    bool dispatched = false;
                    try {
                        // Every path reads first, so an action already at its target is verified
                        // without any write.
                        var observation = await adapter.ReadAsync(action, cancellation).ConfigureAwait(false);
                        var now = DateTime.UtcNow;
                        if (!MatchesOwner(action, observation, now, adapter)) throw new InvalidOperationException("Fresh platform readback did not confirm the selected account, video and scheduled status.");
                        if (adapter is IReplacementCorrectionAdapter && !string.IsNullOrEmpty(observation.ReplacementRemoteId)) {
                            if (observation.ReplacementRemoteId == action.RemoteId || observation.ScheduledUtc != action.NewUtc || !new[] { "CleanupPending", "Complete" }.Contains(observation.ReplacementPhase) || (observation.ReplacementPhase == "Complete" && !observation.OldAbsenceVerified)) throw new InvalidOperationException("Replacement proof is incomplete.");
                            result.Outcomes.Add(Record(journal, action, observation.OldAbsenceVerified ? "Verified" : "CleanupPending", observation.OldAbsenceVerified ? "Exact later replacement and old-copy absence verified." : "Later replacement verified; the exact old copy still requires separately approved cleanup.", observation)); continue;
                        }
                        if (Expected(action, observation)) { result.Outcomes.Add(Record(journal, action, "Verified", adapter is IAppJobCorrectionAdapter ? "Exact local app-job target confirmed. This is not a native platform schedule." : "Exact requested schedule and metadata were confirmed by platform readback.")); continue; }
                        if (verifyOnly) {
                            // The action is marked as not sent only with this proof: a native
                            // adapter, the post still at its original, no dispatch recorded, an
                            // operation id equal to the first 32 characters of the action Id, and
                            // a fresh claim timestamp.
                            bool safe = adapter is INativeScheduleCorrectionAdapter && Original(action, observation) && observation.NativeScheduleVerified && observation.NativeDispatchNotRecorded && observation.NativeOperationId == action.Id.Substring(0, 32) && observation.NativeClaimObservedUtc.HasValue && observation.NativeClaimObservedUtc.Value.Kind == DateTimeKind.Utc && observation.NativeClaimObservedUtc > now.AddMinutes(-5) && observation.NativeClaimObservedUtc <= now.AddMinutes(1);
                            result.Outcomes.Add(Record(journal, action, safe ? "FailedNotSent" : "NeedsVerification", safe ? "The exact native operation journal confirms no dispatch claim. No retry was sent; refresh and review a new plan." : "Readback did not match the reviewed result. No write or resend was attempted.")); continue;
                        }
                        if (!Original(action, observation)) throw new InvalidOperationException("The platform changed after this plan was prepared. Refresh and review a new plan.");
                        // OldUtc must still be in the future and NewUtc must be more than 15
                        // minutes ahead, the same margin the Instagram adapter enforces.
                        if (!action.OldUtc.HasValue || action.OldUtc.Value <= now || !action.NewUtc.HasValue || action.NewUtc.Value.Kind != DateTimeKind.Utc || action.NewUtc.Value <= now.AddMinutes(15)) throw new InvalidOperationException("The reviewed target is no longer safely in the future.");
                        // The claim saves Applying before control returns to the adapter, so a
                        // crash after this point leaves a record that forces readback. A second
                        // call throws.
                        Action claim = () => { if (dispatched) throw new InvalidOperationException("This action cannot dispatch twice."); Record(journal, action, "Applying", "A platform write may be in flight. Recovery must read back before retry."); dispatched = true; };
                        var raw = await adapter.ApplyAsync(action, claim, cancellation).ConfigureAwait(false);
                        // An adapter that returns without claiming cannot be told apart from one
                        // that wrote unrecorded, so the result is treated as uncertain.
                        if (!dispatched) throw new InvalidOperationException("The adapter did not claim a durable dispatch before reporting a result.");
                        if (adapter is IReplacementCorrectionAdapter && !string.IsNullOrEmpty(raw.ReplacementRemoteId)) {
                            if (!MatchesOwner(action, raw, DateTime.UtcNow, adapter) || raw.ReplacementRemoteId == action.RemoteId || raw.ScheduledUtc != action.NewUtc || !new[] { "CleanupPending", "Complete" }.Contains(raw.ReplacementPhase) || (raw.ReplacementPhase == "Complete" && !raw.OldAbsenceVerified)) throw new InvalidOperationException("Replacement proof is incomplete.");
                            result.Outcomes.Add(Record(journal, action, raw.OldAbsenceVerified ? "Verified" : "CleanupPending", raw.OldAbsenceVerified ? "Exact later replacement and old-copy absence verified." : "Later replacement verified; the exact old copy still requires separately approved cleanup.", raw)); continue;
                        }
                        // A response that does not prove the target is stored as NeedsVerification
                        // and is never resent.
                        if (!MatchesOwner(action, raw, DateTime.UtcNow, adapter) || !Expected(action, raw)) { result.Outcomes.Add(Record(journal, action, "NeedsVerification", "The platform response did not prove the requested result. Read back; do not resend.")); continue; }
                        result.Outcomes.Add(Record(journal, action, "Verified", adapter is IAppJobCorrectionAdapter ? "Saved app-job readback confirmed the requested target. Native platform publication remains pending." : "Platform readback confirmed the exact requested result."));
                    } catch (Exception) { result.Outcomes.Add(Record(journal, action, (dispatched || ambiguous || verifyOnly) ? "NeedsVerification" : "FailedNotSent", (dispatched || ambiguous || verifyOnly) ? "The result is uncertain. Verify this saved operation without sending another write." : "No write was dispatched. Refresh the account and review this action again.")); if (cancellation.IsCancellationRequested) break; }
                }
            }
            // Only these four statuses are counted. FailedNotSent and prior outcomes reported
            // unchanged appear only in Outcomes.
            result.Summary = result.Outcomes.Count(r => r.Status == "Verified") + " verified · " + result.Outcomes.Count(r => r.Status == "CleanupPending") + " cleanup pending · " + result.Outcomes.Count(r => r.Status == "Blocked") + " blocked · " + result.Outcomes.Count(r => r.Status == "NeedsVerification") + " require readback. Other actions retain their individual outcomes.";
            return result;
        }
        public static void MergeOutcomes(UnifiedCorrectionPlan plan, IEnumerable<UnifiedCorrectionOutcome> outcomes)
        {
            if (plan == null || plan.Actions == null || outcomes == null) return;
            // An outcome is applied only when all five identity fields match an action. Blocked
            // and Applying change the Status but leave RequiredAction untouched.
            foreach (var outcome in outcomes) { if (outcome == null) continue; var action = plan.Actions.FirstOrDefault(a => a.Id == outcome.ActionId && a.WorkspaceId == outcome.WorkspaceId && a.Platform == outcome.Platform && a.AccountId == outcome.AccountId && a.RemoteId == outcome.RemoteId); if (action != null) { action.Status = outcome.Status; if (outcome.Status == "Verified") { action.RequiredAction = outcome.Message; action.BlockedReason = null; } else if (outcome.Status == "NeedsVerification" || outcome.Status == "FailedNotSent" || outcome.Status == "CleanupPending") action.RequiredAction = outcome.Message; } }
        }
        /// <summary>
        /// A fresh serializer is built for each call, with a 16 MiB limit on the JSON text.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }
    }
}
