// Stand-in for the licence service that the app's DesktopLicense asks (002_SolleRia/src/DesktopLicense.cs).
// The real service decides the licence, seats, account binding, metered publishing, hosted
// caption drafts and draft credits; it can't be had here. This stand-in refuses every licence,
// seat, binding and publishing ask, and answers unpaid (no credits) to credit and draft requests.
// Only a test's own call to SetBalance gives it credits; nothing in it lets a licence start pass.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SolleRia.Tests")]

namespace SolleRia.Licensing
{
    /// <summary>The service's answer to a licence, seat, binding or publishing ask.</summary>
    public sealed class LicenseAnswer
    {
        public bool Accepted { get; set; }
        public string Reason { get; set; }
        // Filled only on an accepted activation.
        public string Token { get; set; }
        public string Account { get; set; }
        public string DataDirectory { get; set; }
        public List<LicensedWorkspace> Workspaces { get; set; }
        public List<string> Features { get; set; }
    }

    public sealed class LicensedWorkspace
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class CreditAnswer
    {
        public int Included { get; set; }
        public int Purchased { get; set; }
        public int? MonthlyAllowance { get; set; }
        public string Tier { get; set; }
    }

    public sealed class DraftAnswer
    {
        public bool Accepted { get; set; }
        public string Reason { get; set; }
        public string Title { get; set; }
        public string Caption { get; set; }
        public string[] Hashtags { get; set; }
    }

    public static class LicenseService
    {
        const string NotLicensed = "This copy of Midnight is not licensed: the licence service is not available.";
        static readonly object gate = new object();
        static CreditAnswer balance = Unpaid();

        static CreditAnswer Unpaid() { return new CreditAnswer { Included = 0, Purchased = 0, MonthlyAllowance = null, Tier = null }; }
        static LicenseAnswer Refused() { return new LicenseAnswer { Accepted = false, Reason = NotLicensed }; }

        public static LicenseAnswer Activate(bool interactive) { return Refused(); }
        public static LicenseAnswer Register(string token, string workspaceId, string name) { return Refused(); }
        public static LicenseAnswer Bind(string token, string workspaceId, string platform, string accountId) { return Refused(); }
        public static LicenseAnswer Post(string token, string workspaceId, string platform, string accountId, string operationId, string phase) { return Refused(); }

        public static CreditAnswer Balance(string token)
        {
            lock (gate) return new CreditAnswer { Included = balance.Included, Purchased = balance.Purchased, MonthlyAllowance = balance.MonthlyAllowance, Tier = balance.Tier };
        }

        /// <summary>
        /// One credit per draft, included credits first. Without credits the request is refused;
        /// with credits the draft is the brief itself: its first line as title, the whole as caption.
        /// </summary>
        public static DraftAnswer Draft(string token, string workspaceId, string videoHash, string brief)
        {
            brief = (brief ?? "").Trim();
            if (brief.Length == 0) return new DraftAnswer { Accepted = false, Reason = "Enter a video description first." };
            lock (gate)
            {
                if (balance.Included + balance.Purchased < 1) return new DraftAnswer { Accepted = false, Reason = "No draft credits are available." };
                if (balance.Included > 0) balance.Included--; else balance.Purchased--;
            }
            string title = brief.Split('\n')[0].Trim();
            return new DraftAnswer { Accepted = true, Title = title.Length > 100 ? title.Substring(0, 100) : title, Caption = brief, Hashtags = new string[0] };
        }

        /// <summary>For a test's own call: the balance later answers report.</summary>
        internal static void SetBalance(int included, int purchased, int? monthlyAllowance, string tier)
        {
            lock (gate) balance = new CreditAnswer { Included = included, Purchased = purchased, MonthlyAllowance = monthlyAllowance, Tier = tier };
        }
    }
}
