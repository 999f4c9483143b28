/*
 * Holds the data of a schedule conformance check: schedule entries, per-account coverage rows,
 * per-day counts and findings, plus a result that gathers the day counts and findings with the
 * check's settings for one workspace, platform list, date range and time zone. Only the coverage
 * row has logic, in two small helpers; every other type is plain settable properties.
 */
namespace SolleRia;

using System;
using System.Collections.Generic;

public sealed class ConformanceScheduleEntry
{
    public bool AppManaged { get; set; }
    public string WorkspaceId { get; set; }
    public string Platform { get; set; }
    public string AccountId { get; set; }
    public string RemoteId { get; set; }
    public string ObservationKey { get; set; }
    public string MediaKey { get; set; }
    public bool MediaConfirmed { get; set; }
    public string Title { get; set; }
    public DateTime ScheduledUtc { get; set; }
    public string Status { get; set; }
    public DateTime ObservedUtc { get; set; }
}

public sealed class ConformanceCoverage
{
    public string WorkspaceId { get; set; }
    public string Platform { get; set; }
    public string AccountId { get; set; }
    public bool Complete { get; set; }
    public bool IdentityCurrent { get; set; }
    public DateTime ObservedUtc { get; set; }
    /// <summary>
    /// A row for an account that is connected now.
    /// </summary>
    public bool Active { get { return IdentityCurrent && !string.IsNullOrWhiteSpace(AccountId); } }
    /// <summary>
    /// Uses string ==, an ordinal case-sensitive match, so "YouTube" and "youtube" differ, and a
    /// null Platform matches only a null argument.
    /// </summary>
    public bool HasRequirement(string platform) { return Platform == platform; }
}

public sealed class ConformanceDayCount
{
    /// <summary>
    /// Dates here, in findings and in the result are kept as strings, not DateTime values.
    /// </summary>
    public string Date { get; set; }
    public string Platform { get; set; }
    public int Count { get; set; }
    public bool CoverageKnown { get; set; }
    public int AppJobCount { get; set; }
}

public sealed class ConformanceFinding
{
    public string Severity { get; set; }
    public string Kind { get; set; }
    public string Platform { get; set; }
    public string Date { get; set; }
    public string Title { get; set; }
    public string MediaKey { get; set; }
    /// <summary>
    /// Both times are nullable, so a finding can carry either, both or neither.
    /// </summary>
    public DateTime? ExpectedUtc { get; set; }
    public DateTime? ActualUtc { get; set; }
    public string Message { get; set; }
}

public sealed class ScheduleConformanceResult
{
    public string WorkspaceId { get; set; }
    public List<string> Platforms { get; set; }
    public string FromDate { get; set; }
    public string ThroughDate { get; set; }
    public string TimeZoneId { get; set; }
    public int MinimumPerDay { get; set; }
    public int MaximumPerDay { get; set; }
    public bool YouTubeAlignment { get; set; }
    public List<ConformanceDayCount> Days { get; set; }
    public List<ConformanceFinding> Findings { get; set; }
    public bool HasUnknown { get; set; }
    public string Summary { get; set; }
}
