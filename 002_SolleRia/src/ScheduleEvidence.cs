/*
 * Holds the data carriers for schedule evidence: one input record describing an observed scheduled
 * post and its identity, and one badge record holding display text plus confirmation and refresh
 * flags.
 */
using System;

namespace SolleRia
{
    public sealed class ScheduleEvidenceInput { public string ObservationKey{get;set;} public string StudioDay{get;set;} public bool IsLocal{get;set;} public string Status{get;set;} public string Provenance{get;set;} public string Platform{get;set;} public string RemoteId{get;set;} public DateTime? ExactUtc{get;set;} public DateTime ObservedUtc{get;set;} public bool Verified{get;set;} }
    public sealed class ScheduleEvidenceBadge { public string Label{get;set;} public string Detail{get;set;} public string InternalStatus{get;set;} public bool Confirmed{get;set;} public bool NeedsRefresh{get;set;} }
}
