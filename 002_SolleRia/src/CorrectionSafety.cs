/*
 * Keeps a per-workspace journal of schedule-correction attempts, so a remote mutation whose
 * outcome is unknown is never replayed automatically. TryBegin checks an action against the
 * journal and against its own time rules, then saves an Applying record before the caller sends
 * anything. The caller reports the outcome through RecordVerified, MarkUncertain or ReleaseUnsent.
 * Every read and write runs under a session-local named mutex for the workspace and reloads,
 * changes and rewrites the whole record list. Records are JSON sealed with DPAPI for the current
 * user, written through a temporary file that replaces the previous one.
 */
#pragma warning disable 0618
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SolleRia
{
    // Local-only attempt journal. Applying records prevent automatic replay of a
    // mutation whose outcome is unknown.
    public sealed class CorrectionAttempt
    {
        /// <summary>
        /// Together with AttemptId, this identifies the exact record that Update changes. A token
        /// from an earlier attempt stops matching once TryBegin replaces that attempt's record.
        /// </summary>
        public string ActionId { get; set; }
        public string AttemptId { get; set; }
        public string WorkspaceId { get; set; }
    }

    public sealed class CorrectionJournalRecord
    {
        public ScheduleCorrectionAction Action { get; set; }
        public string AttemptId { get; set; }
        /// <summary>
        /// Holds one of "Applying", "NeedsVerification", "Verified" or "NotSent", as set by
        /// TryBegin and Update.
        /// </summary>
        public string State { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public string ReasonCode { get; set; }
    }

    public sealed class ScheduleCorrectionJournal
    {
        readonly string root;
        /// <summary>
        /// A 16 MiB cap, used as MaxJsonLength both when serializing and when deserializing.
        /// </summary>
        const int MaxPayloadBytes = 16777216;
        const int MaxRecords = 10000;
        /// <summary>
        /// Prefix of the DPAPI entropy; a blob unprotects only with the same prefix and the same
        /// workspace.
        /// </summary>
        const string Name = "M&M|ScheduleCorrectionJournal|";

        public ScheduleCorrectionJournal(string dataDirectory)
        {
            // Normalized once without trailing separators, because the mutex name is derived from
            // this lowercased root.
            root = Path.GetFullPath(dataDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        static void Workspace(string workspace)
        {
            // A workspace must be non-blank, at most 128 characters and free of control
            // characters.
            if (string.IsNullOrWhiteSpace(workspace) ||
                workspace.Length > 128 || workspace.Any(char.IsControl)) {
                throw new ArgumentException("A valid workspace is required.");
            }
        }

        string PathFor(string workspace)
        {
            Workspace(workspace);
            // The file name comes from the hashed workspace, so the raw workspace text never
            // becomes a path segment.
            return Path.Combine(
                root, ScheduleCorrectionPlanner.Hash(workspace) + ".vault");
        }

        static byte[] Entropy(string workspace)
        {
            return Encoding.UTF8.GetBytes(Name + workspace);
        }

        List<CorrectionJournalRecord> Load(string workspace)
        {
            string path = PathFor(workspace);
            if (!File.Exists(path)) return new List<CorrectionJournalRecord>();
            try {
                JavaScriptSerializer js = new JavaScriptSerializer {
                    MaxJsonLength = MaxPayloadBytes
                };
                var values = js.Deserialize<List<CorrectionJournalRecord>>(Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(
                        File.ReadAllBytes(path), Entropy(workspace),
                        DataProtectionScope.CurrentUser)));
                // A single record that lacks an action or belongs to another workspace rejects the
                // whole file.
                if (values == null || values.Count > MaxRecords ||
                    values.Any(r => r.Action == null || r.Action.WorkspaceId != workspace)) {
                    throw new Exception();
                }
                return values;
            } catch {
                throw new InvalidOperationException(
                    "Correction journal cannot be read. Stop and reconcile platform state; existing records were preserved.");
            }
        }

        void Save(string workspace, List<CorrectionJournalRecord> records)
        {
            Directory.CreateDirectory(root);
            if (records.Count > MaxRecords)
                throw new InvalidOperationException("Correction journal limit reached.");
            string path = PathFor(workspace);
            // The random suffix together with CreateNew means an existing temp file is never
            // overwritten.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] sealed_ = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(new JavaScriptSerializer {
                    MaxJsonLength = MaxPayloadBytes
                }.Serialize(records)),
                Entropy(workspace), DataProtectionScope.CurrentUser);
            try {
                using (FileStream stream = new FileStream(
                    temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(sealed_, 0, sealed_.Length);
                    // Flush(true) writes through to disk before the swap, so the file swapped in
                    // is complete.
                    stream.Flush(true);
                }
                if (File.Exists(path)) {
                    // Swaps the files in one step and keeps the previous version as .bak; true
                    // ignores metadata merge errors.
                    File.Replace(temp, path, path + ".bak", true);
                } else {
                    File.Move(temp, path);
                }
            } finally {
                // After a successful Replace or Move the temp file is gone, so this only removes
                // leftovers from a failed write.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        Mutex Lease(string workspace)
        {
            // The name is built from the lowercased root and the workspace, so journals in
            // different directories use different locks. Local\ scopes the mutex to the current
            // session.
            Mutex mutex = new Mutex(
                false,
                @"Local\MMM-Correction-" +
                ScheduleCorrectionPlanner.Hash(root.ToLowerInvariant() + "|" + workspace));
            // Waits with no timeout. When AbandonedMutexException is raised the mutex is still
            // acquired, so the caller continues and later releases it.
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { /* previous owner ended abnormally */ }
            return mutex;
        }

        public bool TryBegin(ScheduleCorrectionAction action, DateTime nowUtc,
                             out CorrectionAttempt attempt, out string reason)
        {
            attempt = null; reason = null;
            // An Id different from Stable(action) means the action no longer matches the id it was
            // reviewed under, so it is refused.
            if (action == null || action.WorkspaceId == null ||
                action.Id != ScheduleCorrectionPlanner.Stable(action)) {
                throw new ArgumentException("Action is required.");
            }
            Workspace(action.WorkspaceId);
            using (Mutex mutex = Lease(action.WorkspaceId)) {
                try {
                    var records = Load(action.WorkspaceId);
                    var existing = records.FirstOrDefault(r => r.Action.Id == action.Id);
                    // Only a NotSent record, meaning nothing was dispatched, allows a new attempt.
                    // Applying and NeedsVerification both need a remote readback first.
                    if (existing != null && existing.State != "NotSent") {
                        reason = existing.State == "Verified"
                            ? "Already verified; no repeat write is allowed."
                            : "An earlier attempt requires remote readback before retry.";
                        return false;
                    }
                    // The parent must be verified at the same NewUtc, so a parent verified at a
                    // different target does not unlock this action.
                    if (!string.IsNullOrEmpty(action.DependsOnActionId) &&
                        !records.Any(r => r.Action.Id == action.DependsOnActionId &&
                            r.State == "Verified" &&
                            r.Action.NewUtc == action.NewUtc)) {
                        reason = "The parent YouTube master move must be verified before this destination change.";
                        return false;
                    }
                    // Refuses any action on the same platform, account and remote id while an
                    // earlier action is unresolved, even under a different action id.
                    if (records.Any(r =>
                            (r.State == "Applying" || r.State == "NeedsVerification") &&
                            r.Action.Platform == action.Platform &&
                            r.Action.AccountId == action.AccountId &&
                            r.Action.RemoteId == action.RemoteId)) {
                        reason = "Another action on this remote record requires reconciliation.";
                        return false;
                    }
                    // These local checks prevent obvious drift, such as reusing an action
                    // after its observed time became stale.
                    if (nowUtc.Kind != DateTimeKind.Utc || action.Blocked ||
                        action.Kind != "MoveExisting" ||
                        string.IsNullOrWhiteSpace(action.RemoteId) ||
                        !action.OldUtc.HasValue || action.OldUtc.Value <= nowUtc ||
                        action.OldUtc.Value.Kind != DateTimeKind.Utc ||
                        action.ObservedUtc.Kind != DateTimeKind.Utc ||
                        action.ObservedUtc <= nowUtc.AddHours(-24) ||
                        action.ObservedUtc > nowUtc.AddMinutes(5) ||
                        !action.NewUtc.HasValue ||
                        action.NewUtc.Value.Kind != DateTimeKind.Utc ||
                        action.NewUtc.Value <= nowUtc.AddMinutes(15)) {
                        // Example with nowUtc at 12:00 UTC: ObservedUtc must fall after 12:00 the
                        // previous day and no later than 12:05, OldUtc must be after 12:00, and
                        // NewUtc after 12:15. The Kind checks are explicit because DateTime
                        // comparisons ignore Kind.
                        reason = "The reviewed action is blocked, stale or lacks safe future UTC targets.";
                        return false;
                    }
                    // Removing the NotSent record leaves at most one record per action id.
                    if (existing != null) records.Remove(existing);
                    var started = new CorrectionJournalRecord {
                        Action = action, AttemptId = Guid.NewGuid().ToString("N"),
                        State = "Applying", UpdatedUtc = nowUtc
                    };
                    records.Add(started);
                    // Saved inside the lock before returning, so the Applying record is on disk
                    // before any request goes out. A crash after this point leaves the record
                    // blocking replay.
                    Save(action.WorkspaceId, records);
                    attempt = new CorrectionAttempt {
                        WorkspaceId = action.WorkspaceId,
                        ActionId = action.Id, AttemptId = started.AttemptId
                    };
                    return true;
                } finally {
                    mutex.ReleaseMutex();
                }
            }
        }

        void Update(CorrectionAttempt attempt, string state, string remote,
                    DateTime? actual, DateTime now)
        {
            if (attempt == null || now.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Attempt and UTC clock are required.");
            using (Mutex mutex = Lease(attempt.WorkspaceId)) {
                try {
                    var records = Load(attempt.WorkspaceId);
                    var item = records.FirstOrDefault(r =>
                        r.Action.Id == attempt.ActionId && r.AttemptId == attempt.AttemptId);
                    if (item == null) throw new InvalidOperationException(
                        "Attempt does not belong to this workspace journal.");
                    // The readback check runs before the terminal check, so a mismatched Verified
                    // report throws even on a record that is already verified.
                    if (state == "Verified" &&
                        (remote != item.Action.RemoteId || actual == null ||
                         actual.Value.Kind != DateTimeKind.Utc ||
                         actual != item.Action.NewUtc)) {
                        throw new InvalidOperationException(
                            "Remote readback did not match the reviewed target.");
                    }
                    // Verified is terminal; later uncertain or unsent reports return silently.
                    if (item.State == "Verified") return;
                    // NotSent is allowed only directly from Applying; a record already in
                    // NeedsVerification cannot be released.
                    if (state == "NotSent" && item.State != "Applying") {
                        throw new InvalidOperationException(
                            "An uncertain request cannot be released for retry without remote reconciliation.");
                    }
                    item.State = state;
                    item.UpdatedUtc = now;
                    // A Verified state clears the reason code.
                    item.ReasonCode = state == "NeedsVerification" ? "ReadbackRequired"
                        : state == "NotSent" ? "NoRequestDispatched" : null;
                    Save(attempt.WorkspaceId, records);
                } finally {
                    mutex.ReleaseMutex();
                }
            }
        }

        public void RecordVerified(CorrectionAttempt attempt, string remoteId,
                                   DateTime actualUtc, DateTime nowUtc)
        {
            // actualUtc must have Kind Utc and equal the action's NewUtc exactly, and remoteId
            // must equal its RemoteId.
            Update(attempt, "Verified", remoteId, actualUtc, nowUtc);
        }

        public void MarkUncertain(CorrectionAttempt attempt, DateTime nowUtc)
        {
            // After this, TryBegin refuses this action, and any other action on the same remote
            // record, until it is verified.
            Update(attempt, "NeedsVerification", null, null, nowUtc);
        }

        public void ReleaseUnsent(CorrectionAttempt attempt, DateTime nowUtc)
        {
            // Valid only while the record is Applying; afterwards TryBegin can start a fresh
            // attempt with a new AttemptId.
            Update(attempt, "NotSent", null, null, nowUtc);
        }

        public List<CorrectionJournalRecord> Read(string workspace)
        {
            // Returns the freshly loaded list; changes made to it are not saved.
            using (Mutex mutex = Lease(workspace)) {
                try { return Load(workspace); }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
#pragma warning restore 0618
