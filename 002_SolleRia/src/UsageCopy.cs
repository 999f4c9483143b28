namespace SolleRia {
    /// <summary>
    /// Copy shown when a post is reconnected to its original media file.
    /// </summary>
    internal static class UsageCopy {
        // While set, the reconnect dialog shows its fuller notice block instead of the one-line
        // explanation.
        internal static readonly string MissingAssetReconnectNotice = "Reconnect this post to an existing file";
        internal static readonly string ReconnectDifferentFileHelp = "Choose the file that was originally posted, or archive the remote record.";
        internal static readonly string ReconnectedMissingAsset = "Media file reconnected";
    }

    /// <summary>
    /// Spacing and type sizes of notice blocks, matching the account and dashboard cards.
    /// </summary>
    internal static class UiMetrics {
        internal const double BlockGap = 12;
        internal const double BlockTitleSize = 13;
        internal const double BodySize = 11;
        internal const double Gap = 6;
    }
}
