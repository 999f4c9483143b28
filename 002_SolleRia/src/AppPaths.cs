namespace SolleRia
{
    /// <summary>
    /// Names of the app's companion products as the creator sees them.
    /// </summary>
    static class AppPaths
    {
        // The comment service that Comments & Replies hands YouTube comment processing to.
        internal const string TechHubProduct = "Social Hub";
    }
}
