/*
 * Stores the latest reviewed correction plan for each workspace as one DPAPI-sealed JSON file. It
 * uses the same workspace validation, hashed file name, named mutex and temp-file swap as the
 * correction journal, but its own entropy and mutex prefix. Save replaces the whole plan but keeps
 * the Verified and NeedsVerification statuses of action ids that were already stored, resetting
 * every other action to Pending or Blocked. Change and its three wrappers update one action's
 * status in place, and only while the stored plan still carries the caller's plan id.
 */
#pragma warning disable 0618
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SolleRia
{
    // Workspace-bound, DPAPI-protected private review state. It is local-only.
    public sealed class ScheduleCorrectionPlanStore
    {
        /// <summary>
        /// Full path with trailing separators removed; it becomes part of the mutex name.
        /// </summary>
        readonly string root;
        public ScheduleCorrectionPlanStore(string directory)
        {
            root = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        static void Workspace(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
                value.Any(char.IsControl))
                throw new ArgumentException("A valid workspace is required.");
        }

        string PathFor(string workspace)
        {
            Workspace(workspace);
            return Path.Combine(
                root, ScheduleCorrectionPlanner.Hash(workspace) + ".vault");
        }

        static byte[] Entropy(string workspace)
        {
            // This prefix differs from the journal's, so a blob is bound both to this store and to
            // the workspace.
            return Encoding.UTF8.GetBytes("M&M|LatestScheduleCorrectionPlan|" + workspace);
        }

        Mutex Lease(string workspace)
        {
            // Validated before the name is built, so an invalid workspace fails before any mutex
            // is created.
            Workspace(workspace);
            Mutex mutex = new Mutex(
                false,
                @"Local\MMM-CorrectionPlan-" +
                ScheduleCorrectionPlanner.Hash(root.ToLowerInvariant() + "|" + workspace));
            // As in the journal, an abandoned mutex is still acquired here.
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { /* previous owner ended abnormally */ }
            return mutex;
        }

        ScheduleCorrectionPlan LoadCore(string workspace)
        {
            string path = PathFor(workspace);
            if (!File.Exists(path)) return null;
            try {
                JavaScriptSerializer js = new JavaScriptSerializer {
                    MaxJsonLength = 16777216
                };
                ScheduleCorrectionPlan plan = js.Deserialize<ScheduleCorrectionPlan>(Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(
                        File.ReadAllBytes(path), Entropy(workspace),
                        DataProtectionScope.CurrentUser)));
                // Rejects the whole file for a workspace mismatch on the plan or any action, more
                // than 2000 actions, or any action whose Id differs from Stable(a).
                if (plan == null || plan.WorkspaceId != workspace ||
                    plan.Actions == null || plan.Actions.Count > 2000 ||
                    plan.Actions.Any(a => a.WorkspaceId != workspace ||
                                          a.Id != ScheduleCorrectionPlanner.Stable(a)))
                    throw new Exception();
                return plan;
            } catch {
                throw new InvalidOperationException(
                    "The saved correction plan cannot be read. Stop and inspect remote state; existing files were preserved.");
            }
        }

        void SaveCore(ScheduleCorrectionPlan plan)
        {
            Directory.CreateDirectory(root);
            string path = PathFor(plan.WorkspaceId);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] sealed_ = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(new JavaScriptSerializer {
                    MaxJsonLength = 16777216
                }.Serialize(plan)),
                Entropy(plan.WorkspaceId), DataProtectionScope.CurrentUser);
            try {
                using (FileStream stream = new FileStream(
                    temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(sealed_, 0, sealed_.Length);
                    stream.Flush(true);
                }
                // Swaps the files in one step and keeps the prior plan as .bak.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
            } finally {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        public ScheduleCorrectionPlan Load(string workspace)
        {
            using (Mutex mutex = Lease(workspace)) {
                try { return LoadCore(workspace); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        public void Save(ScheduleCorrectionPlan plan)
        {
            // Mirrors LoadCore's checks except the workspace itself, which Lease validates next.
            if (plan == null || plan.Actions == null || plan.Actions.Count > 2000 ||
                plan.Actions.Any(a => a.WorkspaceId != plan.WorkspaceId ||
                                      a.Id != ScheduleCorrectionPlanner.Stable(a)))
                throw new ArgumentException("Use a valid reviewed correction plan.");
            using (Mutex mutex = Lease(plan.WorkspaceId)) {
                try {
                    JavaScriptSerializer js = new JavaScriptSerializer {
                        MaxJsonLength = 16777216
                    };
                    // The JSON round trip yields separate objects, so the status rewrite below
                    // leaves the caller's plan unchanged.
                    ScheduleCorrectionPlan copy =
                        js.Deserialize<ScheduleCorrectionPlan>(js.Serialize(plan));
                    // Read under the same lock as the write, so a concurrent Change cannot land
                    // between reading the old statuses and saving.
                    ScheduleCorrectionPlan current = LoadCore(plan.WorkspaceId);
                    foreach (var action in copy.Actions) {
                        var old = current == null ? null :
                            current.Actions.FirstOrDefault(a => a.Id == action.Id);
                        // Prepared/scanned intent is private state, not a platform verification.
                        // Preserve earlier verification states for unchanged actions.
                        action.Status = old != null &&
                            (old.Status == "Verified" || old.Status == "NeedsVerification")
                            ? old.Status : (action.Blocked ? "Blocked" : "Pending");
                        // Carries the reason code from the stored action, even when the status is
                        // reset. A new id gets null.
                        action.OutcomeReasonCode = old == null ? null : old.OutcomeReasonCode;
                    }
                    SaveCore(copy);
                } finally {
                    mutex.ReleaseMutex();
                }
            }
        }

        void Change(string workspace, string planId, string actionId, string status,
                    string remote, DateTime? actual)
        {
            using (Mutex mutex = Lease(workspace)) {
                try {
                    ScheduleCorrectionPlan plan = LoadCore(workspace);
                    // The stored plan must still carry the caller's plan id; otherwise the change
                    // is refused and the caller has to reload.
                    if (plan == null || plan.Id != planId)
                        throw new InvalidOperationException("The reviewed plan changed. Refresh before applying.");
                    ScheduleCorrectionAction action = plan.Actions.FirstOrDefault(a => a.Id == actionId);
                    if (action == null) throw new InvalidOperationException("Action not found in this workspace plan.");
                    // This runs before the readback comparison, so any report on a verified action
                    // returns without error.
                    if (action.Status == "Verified") return;               // idempotent success
                    // The readback must match exactly: the same RemoteId, Kind Utc, and a time
                    // equal to NewUtc.
                    if (status == "Verified" && (remote != action.RemoteId || actual == null ||
                        actual.Value.Kind != DateTimeKind.Utc || actual != action.NewUtc))
                        throw new InvalidOperationException("Readback does not match the reviewed target.");
                    if (status == "NeedsVerification" && action.Blocked)
                        throw new InvalidOperationException("A blocked proposal cannot enter an applying state.");
                    action.Status = status;
                    // Every status other than Verified gets RemoteReadbackRequired.
                    action.OutcomeReasonCode = status == "Verified" ? "ReadbackMatched" : "RemoteReadbackRequired";
                    SaveCore(plan);
                } finally {
                    mutex.ReleaseMutex();
                }
            }
        }

        public void MarkApplying(string workspace, string planId, string actionId)
        {
            // Records NeedsVerification rather than a separate applying status, so an action in
            // flight already reads as needing readback if the process stops.
            Change(workspace, planId, actionId, "NeedsVerification", null, null);
        }

        public void MarkNeedsVerification(string workspace, string planId, string actionId)
        {
            // Writes the same status and reason code as MarkApplying.
            Change(workspace, planId, actionId, "NeedsVerification", null, null);
        }

        public void MarkVerified(string workspace, string planId, string actionId,
                                 string remoteId, DateTime actualUtc)
        {
            Change(workspace, planId, actionId, "Verified", remoteId, actualUtc);
        }
    }
}
#pragma warning restore 0618
