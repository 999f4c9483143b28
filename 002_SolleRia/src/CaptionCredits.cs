using System;
using System.Linq;

namespace SolleRia
{
    /// <summary>
    /// What the caption editor's hosted (MM credit) drafts depend on: the licence they are drawn
    /// from, and whether the workspace's plan includes Pro.
    /// </summary>
    internal static class CaptionEditorPreferences
    {
        /// <summary>
        /// The licence account hosted drafts are made and billed under. A draft requested under
        /// one and returned under another is not offered.
        /// </summary>
        internal static string GetModel()
        {
            return DesktopLicense.AccountFolder;
        }

        /// <summary>True when the accepted licence includes Pro for the active workspace.</summary>
        internal static bool IsProWorkspace(AppState state)
        {
            return state != null && state.ActiveWorkspace != null && DesktopLicense.Includes(state.ActiveWorkspaceId, "pro");
        }
    }

    internal static class CreditPreferences
    {
        /// <summary>The source version a credit draft belongs to: the video's content hash.</summary>
        internal static string Hash(Video video)
        {
            return video == null ? null : (video.Hash ?? "").ToLowerInvariant();
        }
    }
}
