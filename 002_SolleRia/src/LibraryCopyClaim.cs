namespace SolleRia
{
    /// <summary>The platforms whose posted copies can be traced back to a library file.</summary>
    public enum LibraryCopyPlatform { Instagram, TikTok }

    /// <summary>
    /// One calendar row's claim that a platform post is a copy of a library video: the platform,
    /// the account (lowercased for Instagram, none for TikTok) and the post's remote id.
    /// </summary>
    public sealed class LibraryCopyClaim
    {
        public LibraryCopyClaim(LibraryCopyPlatform platform, string accountId, string remoteId)
        {
            Platform = platform;
            AccountId = accountId;
            RemoteId = remoteId;
        }
        public LibraryCopyPlatform Platform { get; private set; }
        public string AccountId { get; private set; }
        public string RemoteId { get; private set; }
    }
}
