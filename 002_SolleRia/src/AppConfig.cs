namespace SolleRia
{
    /// <summary>
    /// Fixed texts of the desktop ChatGPT draft request and the thumbnail picker.
    /// </summary>
    internal static class AppConfig
    {
        // {language} and {platform} are filled per request through ExternalCatalog.
        internal const string DraftPrompt = "Write draft publish metadata for the attached creator video. Language: {language}. Platform: {platform}.";
        // The image types YouTube accepts as a custom thumbnail.
        internal const string ImageExtensions = "*.jpg;*.jpeg;*.png";
    }

    internal static class ExternalCatalog
    {
        internal static string ReplacePlaceholders(string text, string language, string platform)
        {
            return text.Replace("{language}", language).Replace("{platform}", platform);
        }
    }
}
