using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    internal sealed class OverviewBadgeReport
    {
        private readonly Dictionary<string, List<InboxPlatformCoverage>> byHash = new Dictionary<string, List<InboxPlatformCoverage>>(StringComparer.OrdinalIgnoreCase);
        internal static string Normalize(string value)
        {
            return Regex.Replace((value ?? "").Trim().Replace('’', '\''), @"\s+", " ");
        }
        internal static bool StartsWithTitle(string caption, string title)
        {
            // The title must be followed by the end of the caption or by whitespace. So "Dog"
            // matches "Dog walk" but not "Dogma". An empty title never matches.
            return title.Length > 0 && caption.StartsWith(title, StringComparison.OrdinalIgnoreCase) && (caption.Length == title.Length || char.IsWhiteSpace(caption[title.Length]));
        }
        internal static string CaptionOpening(string caption)
        {
            // A paragraph boundary is part of the saved copy structure. Preserve
            // internal spacing long enough to test that structure, then use the
            // same whitespace normalization as the complete caption comparison.
            var paragraphs = Regex.Split((caption ?? "").Trim(), @"\r?\n[ \t]*\r?\n");
            return Normalize(paragraphs[0]);
        }
        internal static bool ContainsSavedCopy(string post, string title, string opening)
        {
            // The complete saved title plus caption opening is materially
            // stronger than either component alone. This keeps long upload titles
            // and changed continuations matched without treating generic openers
            // across the library as product identity.
            if (title.Length < 8 || opening.Length < 32) return false;
            var saved = title + " " + opening;
            // Both sides are padded with spaces, so the saved copy must start and end on word
            // boundaries in the post. For example, "... Night drive" does not match inside "Night
            // drives".
            return (" " + post + " ").IndexOf(" " + saved + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        internal static bool MatchesPublishedCopy(string text, string description, string title, string opening)
        {
            if (ContainsSavedCopy(text, title, opening) || ContainsSavedCopy(description, title, opening)) return true;
            // TikTok and Facebook often append creator credits or tags to a
            // saved caption. Only a strong opening boundary is accepted;
            // generic short hooks and hashtags remain non-authoritative.
            if (opening.Length < 64 || opening.Split(' ').Length < 10) return false;
            var sentence = " " + opening + " ";
            return (" " + text + " ").IndexOf(sentence, StringComparison.OrdinalIgnoreCase) >= 0
                || (" " + description + " ").IndexOf(sentence, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        internal static Video StudioFilenamePreview(string workspace, string name, IEnumerable<Video> library)
        {
            // Only names that look generated are previewed: a GUID, a run of 24 or more hex
            // digits, or a date-time stamp followed by 10 to 12 hex digits and a dot. Free-form
            // names are never used as identity.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 ||
                !Regex.IsMatch(name, @"(?i)(?:[a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12}|[a-f0-9]{24,}|\d{4}-\d{2}-\d{2} \d{6}-[a-f0-9]{10,12}\.)")) return null;
            var current = library.Where(v => v.WorkspaceId == workspace && !string.IsNullOrEmpty(v.Path) && string.Equals(System.IO.Path.GetFileName(v.Path), name, StringComparison.OrdinalIgnoreCase)).ToList();
            // Every file sharing the name must have a valid hash, and all of them must agree on
            // one hash. Otherwise the name does not identify a single source and null is returned.
            if (current.Count == 0 || current.Any(v => !BatchPublishingPlanner.Sha(v.Hash)) ||
                current.Select(v => v.Hash).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) return null;
            return SourceMetadata.DisplaySuccessor(workspace, current[0].Hash, library);
        }
        internal void AddObserved(string workspace, IEnumerable<Video> library, List<InboxVideoCoverage> coverage, List<InboxCoverageCacheReader.Row> rows, DateTime now, TimeZoneInfo workspaceZone = null)
        {
            // Coverage is already the workspace-scoped group built from the
            // same library snapshot. Keeping only source-backed rows here
            // preserves the shared identity merge for old calendar metadata.
            var valid = new HashSet<string>(coverage.Where(c => c.WorkspaceId == workspace && !c.SourceNeedsReview).Select(c => c.VideoId), StringComparer.Ordinal);
            var videos = library.Where(v => v.WorkspaceId == workspace && valid.Contains(v.Id) && !v.RemovedFromLibrary && !v.NeedsReview && BatchPublishingPlanner.Sha(v.Hash)).Select(v => new
            {
                v.Hash,
                Title = Normalize(v.Title),
                Caption = Normalize(v.Caption),
                // Opening copy is useful evidence, but brief standalone
                // posts can legitimately share an opening across different
                // days or channels.
                Opening = CaptionOpening(v.Caption)
            }).ToList();
            // Provider caches can contain repeated replacements or migrated
            // rows for one account/status/remote row. Keep identity to a
            // bounded, human-scale set of distinct logical platform rows.
            var scoped = rows.Where(r => r.Evidence.WorkspaceId == workspace && r.Evidence.IdentityCurrent && !string.IsNullOrEmpty(r.Evidence.AccountId) && (!string.IsNullOrEmpty(r.Remote) || !string.IsNullOrEmpty(r.Observation)))
                .GroupBy(r => new { r.Evidence.Platform, r.Evidence.AccountId, Remote = string.IsNullOrEmpty(r.Remote) ? "obs:" + r.Observation : "id:" + CalendarRemoteIdentity.Canonical(r.Evidence.Platform, r.Remote, r.Permalink) })
                .Select(g =>
                {
                    // Use the newest observation, preferring a published row
                    // on ties. Conflicting source hashes make the group unusable.
                    var latest = g.OrderByDescending(r => r.Observed).ThenByDescending(r => r.Status == "Published").First();
                    // Rows in one logical group are collapsed to the latest. Their source hashes,
                    // filenames and Studio days are merged onto it only when they agree, and an
                    // ambiguous filename becomes null.
                    var sources = g.Where(r => !string.IsNullOrEmpty(r.Hash)).Select(r => r.Hash).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (sources.Count > 1) return null;
                    if (sources.Count == 1) latest.Hash = sources[0];
                    var filenames = g.Select(r => r.StudioOriginalFileName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    latest.StudioOriginalFileName = filenames.Count == 1 ? filenames[0] : null;
                    var studioDays = g.Where(r => r.StudioDay.HasValue).Select(r => r.StudioDay).Distinct().ToList();
                    if (latest.Status == "Published" && studioDays.Count == 1) latest.StudioDay = studioDays[0];
                    // A published row without a target time borrows the newest target time seen on
                    // a published row of the same group.
                    if (latest.Status == "Published" && !latest.TargetUtc.HasValue) latest.TargetUtc = g.Where(r => r.Status == latest.Status && r.TargetUtc.HasValue).OrderByDescending(r => r.Observed).Select(r => r.TargetUtc).FirstOrDefault();
                    return latest;
                })
                .Where(r => r != null)
                .Where(r => (r.Status == "Published" || r.Status == "Scheduled") &&
                    // A small operating-system/provider drift is expected; a
                    // substantially future row is not current site evidence.
                    r.Observed.Kind == DateTimeKind.Utc && r.Observed <= now.AddMinutes(5))
                .ToList();
            // Keyed by exact target instant. It is used below to separate copies scheduled at the
            // same time.
            var byFuture = scoped.Where(r => r.Hash != null && r.Status == "Scheduled" && r.TargetUtc > now).ToLookup(r => r.TargetUtc);
            // Build Studio's source-name view once for the scan scope.
            var studioByRow = scoped.ToDictionary(r => r, r => new WorkspaceScheduleItem { WorkspaceId = workspace, Platform = r.Evidence.Platform, AccountId = r.Evidence.AccountId, RemoteId = r.Remote, Title = r.Title, Status = r.Status, ScheduledUtc = r.TargetUtc, StudioOriginalFileName = r.StudioOriginalFileName, Provenance = r.StudioDay.HasValue ? "studio-calendar" : null, ObservedDateText = r.StudioDay.HasValue ? r.StudioDay.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null });
            // This fills DisplayCopyFileName on the schedule items in place. It must run before
            // the ambiguity scan and the filename matching, both of which read it.
            WorkspaceScheduleReaderService.MatchStudioCopies(studioByRow.Values, workspaceZone);
            // A filename that previews to a different file than a row with a
            // known source hash is ambiguous and must not authorize attribution.
            var ambiguousStudioNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in studioByRow.Where(p => p.Key.Hash != null))
            {
                var fileName = pair.Value.StudioOriginalFileName ?? pair.Value.DisplayCopyFileName;
                var preview = StudioFilenamePreview(workspace, fileName, library);
                if (preview != null && !string.Equals(preview.Hash, pair.Key.Hash, StringComparison.OrdinalIgnoreCase)) ambiguousStudioNames.Add(fileName);
            }
            foreach (var r in scoped)
            {
                // A scheduled time that has already passed with no publish observation is not
                // shown as scheduled coverage.
                if (r.Status == "Scheduled" && r.TargetUtc <= now) continue;
                string hash = r.Hash;
                bool linkedRedraft = false;
                // Only hashes outside the eligible video set need the successor lookup.
                if (!string.IsNullOrEmpty(hash) && !videos.Any(v => v.Hash == hash))
                {
                    // A file can be replaced after an attempt was stored on its
                    // old hash. Follow the successor link only where ordinary
                    // coverage would already include that file.
                    var successor = SourceMetadata.DisplaySuccessor(workspace, hash, library);
                    if (successor != null && valid.Contains(successor.Id)) { hash = successor.Hash; linkedRedraft = true; }
                }
                bool studioMatch = false;
                if (string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(r.Remote))
                {
                    // YouTube Studio's filename is strong evidence when it equals
                    // the original deterministic upload filename; other platforms
                    // use the filename of the matched display copy.
                    var studioFileName = r.Evidence.Platform == "YouTube" ? r.StudioOriginalFileName : studioByRow[r].DisplayCopyFileName;
                    // Filenames that previewed to a different file than a hash-known row are never
                    // used, even if the preview would now resolve.
                    var preview = ambiguousStudioNames.Contains(studioFileName) ? null : StudioFilenamePreview(workspace, studioFileName, library);
                    if (preview != null && valid.Contains(preview.Id)) { hash = preview.Hash; studioMatch = true; }
                }
                if (string.IsNullOrEmpty(hash))
                {
                    // Fall back to title or caption copy; ambiguous matches are skipped.
                    var title = Normalize(r.Title);
                    var caption = Normalize(r.Description);
                    if (title.Length == 0 && caption.Length == 0) continue;
                    // A video counts as a candidate when the row title starts with its whole title
                    // at a word boundary, or equals a caption of at least 18 characters. Published
                    // rows may also match by saved copy.
                    var matches = videos.Where(v => StartsWithTitle(title, v.Title) || (v.Caption.Length >= 18 && string.Equals(v.Caption, title, StringComparison.OrdinalIgnoreCase)) || (r.Status == "Published" && MatchesPublishedCopy(title, caption, v.Title, v.Opening))).Select(v => v.Hash).Distinct().ToList();
                    if (matches.Count > 1 && r.Status == "Published")
                    {
                        // With several published candidates, keep them only if exactly one has
                        // strong evidence: a caption of at least 32 characters equal to the title
                        // or description, or a saved-copy match. Otherwise the row stays ambiguous
                        // and is dropped below.
                        var strong = videos.Where(v => matches.Contains(v.Hash) && ((v.Caption.Length >= 32 && (string.Equals(title, v.Caption, StringComparison.OrdinalIgnoreCase) || string.Equals(caption, v.Caption, StringComparison.OrdinalIgnoreCase))) || MatchesPublishedCopy(title, caption, v.Title, v.Opening))).Select(v => v.Hash).Distinct().ToList();
                        if (strong.Count == 1) matches = strong;
                    }
                    if (matches.Count > 1 && r.Status == "Scheduled" && r.TargetUtc.HasValue)
                    {
                        // Only scheduled rows with a known hash and the same target instant can
                        // break the tie. If another row on this platform already covers one
                        // candidate, this row is skipped so one slot is not counted twice.
                        var sameDay = byFuture[r.TargetUtc].Where(s => matches.Contains(s.Hash)).ToList();
                        if (sameDay.Any(s => s.Evidence.Platform == r.Evidence.Platform)) continue;
                        matches = sameDay.Select(s => s.Hash).Distinct().ToList();
                    }
                    if (matches.Count != 1) continue;
                    hash = matches[0];
                }
                // Rows observed a day or more before now become "Last seen" whatever their status.
                // Scheduled rows with no target time and no Studio day become "Check time".
                string status = r.Observed <= now.AddDays(-1) ? "Last seen" : r.Status == "Scheduled" && !r.TargetUtc.HasValue && !r.StudioDay.HasValue ? "Check time" : r.Status;
                string method = linkedRedraft ? "The linked upload has identical media and timing to this file. " :
                    studioMatch ? (r.Evidence.Platform == "YouTube" ? "Matched the original upload filename in YouTube Studio. " : "Matched the same-day published caption across channels and the original YouTube upload filename. ") :
                    r.Hash == null ? "Matched by calendar title or caption. " : "Linked to this file. ";
                Add(hash, r.Evidence.Platform, status, method + r.Status + " observed " + r.Observed.ToLocalTime().ToString("MMM d, h:mm tt") + ".", r.Evidence.AccountId, CalendarRemoteIdentity.Canonical(r.Evidence.Platform, r.Remote, r.Permalink));
            }
        }
        private void Add(string hash, string platform, string status, string reason, string account = null,
            string remote = null)
        {
            List<InboxPlatformCoverage> list;
            // byHash ignores case, so hashes that differ only in letter case share one list.
            if (!byHash.TryGetValue(hash, out list)) { list = new List<InboxPlatformCoverage>(); byHash.Add(hash, list); }
            list.Add(new InboxPlatformCoverage { Platform = platform, Status = status, Reason = reason, AccountId = account, RemoteIds = string.IsNullOrEmpty(remote) ? null : new List<string> { remote } });
        }
        /// <summary>
        /// Set once any read fails and never cleared. Coverage added earlier from observed rows is
        /// kept.
        /// </summary>
        internal bool LocalJobsUnavailable { get; private set; }
        internal void ReadLocalJobs(string workspace, Func<List<WorkspaceScheduleItem>> read)
        {
            // Local Midnight jobs are corroborative. A corrupt or locked job store must not erase observed cloud platform provenance.
            try { AddJobs(workspace, read()); }
            catch (System.IO.IOException) { LocalJobsUnavailable = true; }
            catch (System.UnauthorizedAccessException) { LocalJobsUnavailable = true; }
            catch (System.InvalidOperationException) { LocalJobsUnavailable = true; }
            catch (System.Security.Cryptography.CryptographicException) { LocalJobsUnavailable = true; }
        }
        internal static bool NeedsAction(string status)
        {
            return status == "Missed posting" || status == "Needs verification" || status == "Needs attention";
        }
        internal void AddJobs(string workspace, IEnumerable<WorkspaceScheduleItem> jobs)
        {
            // Only app jobs keyed by a source SHA-256 are considered. Future app-scheduled jobs
            // are compared against the wall clock, not the now passed to AddObserved.
            foreach (var j in jobs.Where(j => j.WorkspaceId == workspace && !j.HiddenFromCalendar && j.Provenance == "app-job" &&
                (NeedsAction(j.Status) || (j.Status == "App scheduled" && j.ScheduledUtc > DateTime.UtcNow)) && (j.ObservationKey ?? "").StartsWith("source-sha256:", StringComparison.Ordinal))
                .OrderByDescending(j => j.ScheduledUtc))
            {
                // Skips the "source-sha256:" prefix, which is 14 characters.
                var hash = j.ObservationKey.Substring(14);
                if (!BatchPublishingPlanner.Sha(hash)) continue;
                if (NeedsAction(j.Status)) Add(hash, j.Platform, j.Status, "Midnight has a local posting attempt for this file. Publication is unconfirmed.");
                else Add(hash, j.Platform, "Queued in MM", "This workspace has a local release waiting to run.");
            }
        }
        internal List<InboxPlatformCoverage> ForVideo(Video video, AppState state, InboxVideoCoverage coverage)
        {
            var list = new List<InboxPlatformCoverage>();
            // The coverage must belong to this exact video, workspace and hash. A mismatch yields
            // no badges rather than badges borrowed from another file.
            if (video == null || video.NeedsReview || coverage == null || coverage.SourceNeedsReview || coverage.WorkspaceId != video.WorkspaceId || coverage.VideoId != video.Id || coverage.SourceHash != video.Hash) return list;
            if (video.RemovedFromLibrary) return list;
            var web = OverviewPresentation.Destinations(video, state, coverage);
            // First throws if a destination has no entry in coverage.Platforms. Destinations is
            // expected to return only platforms that coverage holds.
            foreach (var platform in web) list.Add(coverage.Platforms.First(p => p.Platform == platform));
            List<InboxPlatformCoverage> observed;
            if (video.Hash != null && byHash.TryGetValue(video.Hash, out observed)) list.AddRange(observed);
            return list.GroupBy(b => b.Platform).Select(group => {
                // Lower rank wins: Published 0, Scheduled 1, Queued in MM 2, Check time 3,
                // anything else 4 (Last seen and the needs-action states). OrderBy is stable, so
                // among equal ranks the entry added first is kept: web destinations, then observed
                // rows, then local jobs.
                var best = group.OrderBy(b => b.Status == "Published" ? 0 : b.Status == "Scheduled" ? 1 : b.Status == "Queued in MM" ? 2 : b.Status == "Check time" ? 3 : 4).First();
                // A published copy next to a scheduled copy on the same account
                // with different remote ids is reported as a separate scheduled copy.
                if (best.Status == "Published" && group.Any(p => p.Status == "Published" && p.RemoteIds != null && group.Any(s => s.Status == "Scheduled" && s.AccountId == p.AccountId && s.RemoteIds != null && !s.RemoteIds.Intersect(p.RemoteIds).Any())))
                    return new InboxPlatformCoverage { Platform = best.Platform, Status = best.Status, Reason = best.Reason + " A separate copy is scheduled on this platform." };
                return best;
            }).OrderBy(b => Array.IndexOf(new[] { "YouTube", "Facebook", "TikTok", "Instagram" }, b.Platform)).ToList();
        }
    }
}
