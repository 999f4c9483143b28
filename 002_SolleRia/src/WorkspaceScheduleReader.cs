/*
 * Exposes workspace schedule reads through one shared service built over a cached schedule source,
 * and both methods forward their arguments unchanged.
 */
using System;
using System.Collections.Generic;

namespace SolleRia {
    // Single typed boundary for native, local and hydration schedule evidence.
    public static class WorkspaceScheduleReader {
        /// <summary>
        /// Created once, when the class is first used, and shared by every caller.
        /// </summary>
        static readonly WorkspaceScheduleReaderService reader = new WorkspaceScheduleReaderService(new CachedWorkspaceScheduleSource());

        public static WorkspaceScheduleView Read(string workspaceId, string displayTimeZoneId) {
            return reader.Read(workspaceId, displayTimeZoneId);
        }

        public static List<WorkspaceScheduleView> ReadMany(IEnumerable<string> workspaces, string displayTimeZoneId) {
            return reader.ReadMany(workspaces, displayTimeZoneId);
        }
    }
}
