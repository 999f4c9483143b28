using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolleRia.Licensing;

namespace SolleRia
{
    public static partial class DesktopLicense
    {
        /// <summary>
        /// The "MM license" caption provider: a hosted draft for the video, or for one element of
        /// an image sequence from that element's own brief. Returns null and sets localError when
        /// the service will not draft; the caller shows it.
        /// </summary>
        public static HostedDraft CaptionVideo(Video v, CaptionRequest req, List<string> initialTags, CancellationToken ct, out string localError, string elementBrief, int elementIndex)
        {
            localError = null;
            ct.ThrowIfCancellationRequested();
            string brief = string.IsNullOrWhiteSpace(elementBrief) ? req.ContextText : elementBrief;
            DraftAnswer answer = LicenseService.Draft(licence?.Token, v.WorkspaceId, v.Hash, brief);
            if (answer == null || !answer.Accepted) { localError = answer?.Reason ?? "The licence service gave no draft."; return null; }
            ct.ThrowIfCancellationRequested();
            HostedDraft draft = ToDraft(answer);
            // The editor's own tags stay first; the draft's are added after them once each.
            draft.hashtags = (initialTags ?? new List<string>()).Concat(draft.hashtags).Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return draft;
        }

        /// <summary>
        /// Whether the accepted licence holds the workspace and includes the feature. Only reads;
        /// Feature remains the check that refuses.
        /// </summary>
        public static bool Includes(string workspaceId, string feature)
        {
            lock (gate)
                return licence != null && licence.Features != null && workspaceId != null && workspaces.Contains(workspaceId) && licence.Features.Contains(feature, StringComparer.Ordinal);
        }
    }
}
