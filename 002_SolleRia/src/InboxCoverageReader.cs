/*
 * Reads inbox video coverage for a workspace through a cache reader rooted at the store's data
 * directory. It also defines a report pairing one platform account's coverage with its observed
 * posts.
 */
namespace SolleRia;

using System.Collections.Generic;

public static class InboxCoverageReader
{
    public static List<InboxVideoCoverage> Read(AppState state, string workspace,
        IEnumerable<string> requiredPlatforms)
    {
        return new InboxCoverageCacheReader(Store.DataDirectory).Read(state, workspace,
            requiredPlatforms);
    }
}

internal sealed class PickerMetricReport
{
    public string WorkspaceId;
    public string Platform;
    public string AccountId;
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<InboxVideoCoverage> Coverage = new();
    public List<MetaObservedPost> Posts = new();
    public string UnavailableReason;
}
