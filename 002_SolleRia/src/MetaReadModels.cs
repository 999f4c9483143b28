/*
 * Data holders passed between the Meta read service and its callers. They cover a checked user
 * token, a Page grant that carries the Page token and its linked Instagram id, a read exception
 * flagged for expiry or security faults, a collection wrapper that records how paging ended, and
 * snapshots that combine an identity with post collections. Both grant types keep their token in
 * an internal field and override ToString so the token text is not part of the result. FlowsFor
 * turns granted Instagram scope names into InstagramFlows bits.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;

namespace SolleRia
{
    public sealed class MetaUserGrant
    {
        /// <summary>
        /// Set only after ValidateToken accepts the input; a blank, oversized or whitespace-bearing
        /// token makes the constructor throw ArgumentException.
        /// </summary>
        internal readonly string Token;
        public MetaUserGrant(string token) { Token = MetaReadService.ValidateToken(token); }
        public override string ToString() { return "Meta user grant (redacted)"; }
    }
    public sealed class MetaPageGrant
    {
        internal readonly string Token;
        public string PageId { get; private set; }
        public string Name { get; private set; }
        public string InstagramId { get; private set; }
        public string[] Tasks { get; private set; }
        /// <summary>
        /// VerifySelectedPageAsync takes its assigned-accounts path only when this is set and
        /// PageId is null; the constructor never sets it.
        /// </summary>
        internal bool StandaloneInstagram { get; set; }
        internal bool DirectPostingCapabilityVerified { get; set; }
        /// <summary>
        /// Tasks are compared exactly, so "manage" in lower case does not count. For example, tasks
        /// {"ANALYZE"} give false unless DirectPostingCapabilityVerified is set.
        /// </summary>
        public bool HasContentCreationAccess { get { return DirectPostingCapabilityVerified || (Tasks != null && Array.Exists(Tasks, task => task == "CREATE_CONTENT" || task == "MANAGE")); } }
        internal MetaPageGrant(string id, string name, string instagram, string[] tasks, string token) { PageId = id; Name = name; InstagramId = instagram; Tasks = tasks; Token = token; }
        public override string ToString() { return Name + " (" + PageId + ")"; }
    }
    public sealed class MetaReadException : InvalidOperationException
    {
        /// <summary>
        /// Set by Get when Meta reports error code 190; Collection rethrows expired and security
        /// faults instead of returning partial rows.
        /// </summary>
        public bool Expired { get; private set; }
        public bool SecurityFailure { get; private set; }
        /// <summary>
        /// Both flags default to false, so a plain message produces a recoverable fault that
        /// Collection turns into a partial result.
        /// </summary>
        internal MetaReadException(string message, bool expired = false, bool security = false) : base(message) { Expired = expired; SecurityFailure = security; }
    }
    public sealed class MetaReadCollection<T>
    {
        public List<T> Items { get; set; }
        /// <summary>
        /// True only when Collection reached a response with no next link; it stays false on a
        /// partial fault or a cap.
        /// </summary>
        public bool Complete { get; set; }
        /// <summary>
        /// Set when the 1,000-record cap or the page limit stopped paging; UnavailableReason then
        /// explains which one.
        /// </summary>
        public bool Truncated { get; set; }
        public string UnavailableReason { get; set; }
    }
    public sealed class MetaReadIdentity
    {
        public string PageId { get; set; }
        public string PageName { get; set; }
        public string InstagramId { get; set; }
        public string InstagramUsername { get; set; }
        public DateTime ObservedUtc { get; set; }
        /// <summary>What the granted Instagram scopes let this account be used for.</summary>
        public InstagramFlows Flows { get; set; }
        /// <summary>
        /// A null scope list gives None. Each scope name is matched exactly in its older or
        /// business form; for example {"instagram_basic","instagram_manage_insights"} sets
        /// Profile|Insights, which equals Reporting (3).
        /// </summary>
        internal static InstagramFlows FlowsFor(IEnumerable<string> scopes)
        {
            InstagramFlows flows = InstagramFlows.None;
            foreach (string scope in scopes ?? new string[0])
            {
                if (scope == "instagram_basic" || scope == "instagram_business_basic") flows |= InstagramFlows.Profile;
                if (scope == "instagram_manage_insights" || scope == "instagram_business_manage_insights") flows |= InstagramFlows.Insights;
                if (scope == "instagram_content_publish" || scope == "instagram_business_content_publish") flows |= InstagramFlows.Publishing;
            }
            return flows;
        }
    }
    /// <summary>Reporting needs both the profile and the insights grant.</summary>
    [Flags]
    public enum InstagramFlows { None = 0, Profile = 1, Insights = 2, Reporting = Profile | Insights, Publishing = 4 }
    public sealed class MetaObservedPost
    {
        public string Id { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string Caption { get; set; }
        public string Permalink { get; set; }
        /// <summary>
        /// Nullable because Meta may omit the field or send text the parsers reject; consumers must
        /// treat null as unknown.
        /// </summary>
        public DateTime? CreatedUtc { get; set; }
        public DateTime? PublishedUtc { get; set; }
        public DateTime? ScheduledUtc { get; set; }
        /// <summary>
        /// Null when is_published is missing or is not a parseable boolean; Instagram rows always
        /// set true.
        /// </summary>
        public bool? IsPublished { get; set; }
        public long? Views { get; set; }
        public long? Likes { get; set; }
        public long? Comments { get; set; }
        public bool IsVideo { get; set; }
        public string VideoId { get; set; }
        public string PreviewImageUrl { get; set; }
        public string PreviewVideoUrl { get; set; }
    }
    public sealed class MetaReadSnapshot
    {
        public MetaReadIdentity Identity { get; set; }
        public MetaReadCollection<MetaObservedPost> FacebookScheduled { get; set; }
        public MetaReadCollection<MetaObservedPost> FacebookPublished { get; set; }
        public MetaReadCollection<MetaObservedPost> InstagramPublished { get; set; }
        /// <summary>
        /// Always false, whatever the snapshot holds.
        /// </summary>
        public bool InstagramNativeFutureQueueSupported { get { return false; } }
        public DateTime ObservedUtc { get; set; }
        /// <summary>The direct Instagram account's granted scopes and profile picture, when it is connected.</summary>
        public string[] InstagramScopes { get; set; }
        public string InstagramProfile { get; set; }
        internal string ReadWorkspace;
        internal int PageGeneration;
        internal int InstagramGeneration;
    }
}
