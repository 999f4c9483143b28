/*
 * Plain data holders for readings taken from a Meta planner calendar and for what they support.
 * Card readings are grouped into a day or range observation, week pass counts sit beside it, a
 * time-zone proof ties workspace, Page and Instagram ids to a zone, and a day-capacity record
 * gives a verdict for adding a post. None of these types carries logic beyond starting their lists
 * empty, so the code that fills them decides whether the fields agree.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public sealed class MetaPlannerCardObservation
    {
        public string Date { get; set; }
        public string Platform { get; set; }
        public string Kind { get; set; }
        public string Caption { get; set; }
        public string TimeText { get; set; }
        public string RemoteId { get; set; }
        public bool ScheduledIdentityCorroborated { get; set; }
    }

    public sealed class MetaPlannerObservation
    {
        public bool Readable { get; set; }
        public bool RenderedTraversalVerified { get; set; }
        public bool ReadyForTimeZoneVerification { get; set; }
        public DateTime ObservedUtc { get; set; }
        public string FromDate { get; set; }
        public string ThroughDate { get; set; }
        public string Reason { get; set; }
        public List<MetaPlannerCardObservation> Cards { get; set; }
        /// <summary>
        /// This property returns false whatever the other properties hold, so any check on it never
        /// treats this observation as a complete native capacity read.
        /// </summary>
        public bool NativeCapacityComplete { get { return false; } }
        /// <summary>
        /// Cards starts as an empty list so callers can add cards without a null check; the public
        /// setter can still replace it with null.
        /// </summary>
        public MetaPlannerObservation() { Cards = new List<MetaPlannerCardObservation>(); }
    }

    public sealed class MetaPlannerWeekObservation
    {
        public string FromDate { get; set; }
        public string ThroughDate { get; set; }
        public DateTime ObservedUtc { get; set; }
        public int Passes { get; set; }
        public int CardCount { get; set; }
    }

    public sealed class MetaPlannerRangeObservation
    {
        public MetaPlannerObservation Observation { get; set; }
        public List<MetaPlannerWeekObservation> Weeks { get; set; }
        /// <summary>
        /// Weeks starts empty for the same reason as Cards, and Observation stays null until a
        /// caller assigns it.
        /// </summary>
        public MetaPlannerRangeObservation() { Weeks = new List<MetaPlannerWeekObservation>(); }
    }

    public sealed class MetaPlannerTimeZoneProof
    {
        public string WorkspaceId { get; set; }
        public string PageId { get; set; }
        public string InstagramId { get; set; }
        public string TimeZoneId { get; set; }
        public string EvidenceKind { get; set; }
        public DateTime ObservedUtc { get; set; }
        public string NativePostId { get; set; }
        public string CanonicalVideoId { get; set; }
        /// <summary>
        /// Nullable because a proof can exist without a scheduled time, for example when it rests
        /// on a reference caption rather than a dated post.
        /// </summary>
        public DateTime? ScheduledUtc { get; set; }
        public string ReferenceCaption { get; set; }
    }

    public sealed class MetaPlannerDayCapacity
    {
        public bool DayObserved { get; set; }
        public bool DailyLimitAllowsAddition { get; set; }
        public bool TargetTimeAvailable { get; set; }
        public int OccupiedCards { get; set; }
        public string Reason { get; set; }
    }
}
