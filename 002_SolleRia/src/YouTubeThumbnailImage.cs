namespace SolleRia
{
    /// <summary>
    /// The custom thumbnail chosen in an upload form: the prepared local copy and the credential
    /// that later verifies it.
    /// </summary>
    public sealed class YouTubeThumbnailImage
    {
        public YouTubeThumbnailImage(string localPath, string credential)
        {
            LocalPath = localPath;
            Credential = credential;
        }
        public string LocalPath { get; private set; }
        public string Credential { get; private set; }
    }
}
