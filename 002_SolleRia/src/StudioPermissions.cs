using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    /// <summary>
    /// What the embedded Studio pages may do: which platform pages may open windows, which page
    /// families may have their publish confirmations answered, and which platforms' web flows go
    /// through Facebook's business dialogs.
    /// </summary>
    internal static class StudioPermissions
    {
        // The https hosts of each platform's own Studio and sign-in pages.
        static readonly Dictionary<string, string[]> Hosts = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "YouTube", new[] { "studio.youtube.com", "www.youtube.com", "accounts.google.com" } },
            { "TikTok", new[] { "www.tiktok.com" } },
            { "Instagram", new[] { "www.instagram.com", "business.facebook.com" } },
            { "Facebook", new[] { "www.facebook.com", "business.facebook.com" } }
        };

        /// <summary>
        /// Only the page families the app publishes through (YouTube Studio, TikTok Studio, Meta)
        /// are allowed to publish; any other family or action is refused.
        /// </summary>
        public static bool Allows(string family, string action)
        {
            if (action != "publish") return false;
            return family == "youtube" || family == "tiktok" || family == "meta";
        }

        /// <summary>
        /// Facebook's business dialogs serve the Facebook and Instagram web flows only.
        /// </summary>
        public static bool WebSupports(string family, string platform)
        {
            return family == "facebook" && (platform == "Facebook" || platform == "Instagram");
        }

        /// <summary>
        /// A page may open a window only while it shows one of the platform's own https hosts on
        /// the default port. A missing page or an unknown platform is refused.
        /// </summary>
        public static bool Allow(CoreWebView2 source, string platform)
        {
            string[] hosts; Uri page;
            if (source == null || platform == null || !Hosts.TryGetValue(platform, out hosts)) return false;
            if (!Uri.TryCreate(source.Source, UriKind.Absolute, out page) || page.Scheme != Uri.UriSchemeHttps || !page.IsDefaultPort || page.UserInfo != "") return false;
            return Array.IndexOf(hosts, page.Host.ToLowerInvariant()) >= 0;
        }
    }
}
