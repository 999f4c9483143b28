namespace SolleRia
{
    /// <summary>
    /// What the embedded Studio pages may do: which platforms' web flows go through Facebook's
    /// business dialogs.
    /// </summary>
    internal static class StudioPermissions
    {
        /// <summary>
        /// Facebook's business dialogs serve the Facebook and Instagram web flows only.
        /// </summary>
        public static bool WebSupports(string family, string platform)
        {
            return family == "facebook" && (platform == "Facebook" || platform == "Instagram");
        }
    }
}
