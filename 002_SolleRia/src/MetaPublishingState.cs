namespace SolleRia
{
    /// <summary>
    /// Meanings of the states a Facebook reel operation has in the publishing journal
    /// (MetaPublishingJob.State) as the publishing form treats them.
    /// </summary>
    public static class MetaPublishingState
    {
        /// <summary>An attempt was claimed and its server outcome is unknown; only a status check may follow.</summary>
        public const string Ambiguous = "Needs reconciliation";
        /// <summary>The source is verified as scheduled on the Page, so another upload needs an explicit copy.</summary>
        public const string Blocked = "Verified scheduled";
        /// <summary>The source is verified as published; another upload needs an explicit copy choice.</summary>
        public const string NeedsCopyChoice = "Verified published";
    }
}
