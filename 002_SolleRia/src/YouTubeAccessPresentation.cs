/*
 * Maps YouTube connection and publishing-scope flags to one of three display labels.
 */
namespace SolleRia
{
    public static class YouTubeAccessPresentation
    {
        public static string Label(bool connected, bool publishingScope)
        {
            return !connected ? "Not connected" : publishingScope ? "Publishing access enabled" : "Read-only access";
        }
    }
}
