using System;

namespace SolleRia
{
    /// <summary>
    /// The Status values a saved TikTok job passes through, named for the screens that read them.
    /// </summary>
    public static class TikTokLocalJobState
    {
        public const string Published = "Published";
        public const string DeletedLocally = "Cancelled";
    }

    /// <summary>
    /// Ordering and phase values of saved TikTok jobs.
    /// </summary>
    public static class TikTokLocalJobStore
    {
        /// <summary>
        /// No dispatch stage recorded: nothing was sent to TikTok.
        /// </summary>
        public const string None = null;
        static readonly string[] Order = new[]
        {
            "AppScheduled", "Checking", "Initializing", "Uploading", "Processing",
            "NeedsAttention", "NeedsVerification", "Published", "Cancelled"
        };
        /// <summary>
        /// How far a job has moved through its statuses; of two copies of one job, the higher rank
        /// is the later one. An unknown status ranks lowest.
        /// </summary>
        public static int TransitionRank(TikTokLocalJob job)
        {
            return job == null ? -1 : Array.IndexOf(Order, job.Status);
        }
    }

    /// <summary>
    /// The privacy levels TikTok offers a creator, and which of them the app lets a user choose.
    /// </summary>
    public static class TikTokPrivacyPolicy
    {
        /// <summary>
        /// One of the four levels TikTok's posting API names, the ones the publishing service sends.
        /// </summary>
        public static bool Permitted(string value)
        {
            return Array.IndexOf(TikTokPublishingService.Privacy, value) >= 0;
        }
        /// <summary>
        /// A level someone other than the creator can see; Only me stays listed but disabled.
        /// </summary>
        public static bool Selectable(string value)
        {
            return Permitted(value) && value != "SELF_ONLY";
        }
        /// <summary>
        /// The level's name as the app shows it; the review preferences' summary uses it too.
        /// </summary>
        public static string Label(string value)
        {
            switch (value)
            {
                case "PUBLIC_TO_EVERYONE": return "Everyone";
                case "MUTUAL_FOLLOW_FRIENDS": return "Friends";
                case "FOLLOWER_OF_CREATOR": return "Followers";
                case "SELF_ONLY": return "Only me";
                default: throw new ArgumentException("Unknown TikTok privacy level.");
            }
        }
    }
}
