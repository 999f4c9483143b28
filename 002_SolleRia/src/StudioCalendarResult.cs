using System.Collections.Generic;

namespace SolleRia
{
    /// <summary>
    /// What the studio content-list script reports for one poll of a signed-in YouTube or TikTok
    /// Studio page, read with JavaScriptSerializer; the names follow the script's JSON.
    /// </summary>
    public sealed class StudioCalendarResult
    {
        public bool signedOut { get; set; }
        // Why no rows could be read, when the page gave a reason.
        public string reason { get; set; }
        // True when some rows on the page could not be read.
        public bool unread { get; set; }
        // Identifies the list as shown, so a load-more request can wait for it to change.
        public string fingerprint { get; set; }
        // The signed-in channel or account, and its profile photo address.
        public string owner { get; set; }
        public string ownerPhoto { get; set; }
        // The oldest date shown, as yyyy-MM-dd.
        public string oldestDate { get; set; }
        // True when the list offers more rows, and the address of the next page when it pages by URL.
        public bool more { get; set; }
        public string nextUrl { get; set; }
        public List<StudioCalendarRow> rows { get; set; }
    }

    /// <summary>One post of the studio content list.</summary>
    public sealed class StudioCalendarRow
    {
        public string remoteId { get; set; }
        public string title { get; set; }
        // "Published", "Scheduled" or another studio state.
        public string status { get; set; }
        // The exact time with its offset when the page shows one, and the day as yyyy-MM-dd.
        public string utc { get; set; }
        public string date { get; set; }
        // The clock text as the studio shows it.
        public string clock { get; set; }
        public string url { get; set; }
        public string coverUrl { get; set; }
        public long? views { get; set; }
        public long? likes { get; set; }
        public long? comments { get; set; }
    }
}
