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
