/*
 * Defines the saved library model (workspaces, videos, scheduled posts, activity, pending moves
 * and per-workspace settings), two caption-text helpers, and a static store that keeps the whole
 * model in one JSON file. AppState is the root object; Store.LoadFrom reads state.json, falls back
 * to state.json.bak, validates the workspaces, and on a first run seeds and saves a default
 * workspace. SaveTo writes a temporary file and swaps it in with File.Replace, which keeps the
 * previous file as the backup. SaveTo refuses to write when the file's SHA-256 fingerprint no
 * longer matches the one recorded at load. Every read and write holds an in-process lock and a
 * named mutex keyed to the data directory, so threads and separate processes do not interleave.
 * The active workspace's Settings object is held both in AppState.Settings and in the
 * WorkspaceSettings dictionary, and loading, saving and SelectWorkspace keep the two pointing at
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace SolleRia
{
    /// <summary>
    /// A creator workspace. Ids made by AddWorkspace and by a first-run load are GUIDs written as
    /// 32 hex digits.
    /// </summary>
    public class Workspace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        // Set once the caption editor has explained AI draft credits in this workspace.
        public bool? AiCaptionExplanationShown { get; set; }
    }

    public class Video
    {
        /// <summary>
        /// Builds the text to post. It puts the trimmed title in front of the caption unless the
        /// caption already opens with it, then appends the given hashtags that the caption does not
        /// already contain. Null caption, title or hashtags count as empty.
        /// </summary>
        public static string PostingCaption(string caption, IEnumerable<string> hashtags, string title = null, string hashtagSeparator = "\n\n")
        {
            caption = (caption ?? "").Trim();
            title = (title ?? "").Trim();
            // The title counts as already leading only if it ends at a word boundary in the
            // caption. With title "Trip", "Trip: day 1" qualifies because ':' follows it. "Trips
            // to Rome" does not, since 's' follows and the title ends in a letter, so that case
            // becomes "Trip\n\nTrips to Rome".
            bool titleAlreadyLeads = title.Length > 0 &&
                caption.StartsWith(title, StringComparison.OrdinalIgnoreCase) &&
                (caption.Length == title.Length || !char.IsLetterOrDigit(caption[title.Length]) || !char.IsLetterOrDigit(title[title.Length - 1]));
            if (title.Length > 0 && !titleAlreadyLeads) caption = caption.Length == 0 ? title : title + "\n\n" + caption;
            // Tags already written in the caption seed a case-insensitive set, so an appended tag
            // that repeats one of them, or repeats an earlier appended tag, is skipped.
            var seen = new HashSet<string>(Regex.Matches(caption, @"#[\p{L}\p{M}\p{N}_]+").Cast<Match>().Select(m => m.Value), StringComparer.OrdinalIgnoreCase);
            // Each tag is trimmed and stripped of all leading '#', and then gets exactly one; a
            // bare "#" is dropped. For caption "Hi #fun" and tags ["fun", "##Sea", " "], "#fun" is
            // already seen, " " is blank, and only "#Sea" is kept, giving "Hi #fun\n\n#Sea".
            var tags = (hashtags ?? Enumerable.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => "#" + t.Trim().TrimStart('#')).Where(t => t.Length > 1 && seen.Add(t)).ToList();
            return tags.Count > 0 ? (caption + hashtagSeparator + string.Join(" ", tags)).Trim() : caption;
        }

        /// <summary>
        /// Limits how many words stay hashtags for a platform: 6 on YouTube, 5 on TikTok and
        /// Instagram, 2 on Facebook. Any other platform name returns the caption untouched, null
        /// included. Tags past the limit lose their '#' and become plain words, except in a
        /// trailing tag-only run, where they are dropped.
        /// </summary>
        public static string PlatformCaption(string caption, string platform)
        {
            int maximum;
            switch (platform)
            {
                case "YouTube": maximum = 6; break;
                case "TikTok":
                case "Instagram": maximum = 5; break;
                case "Facebook": maximum = 2; break;
                default: return caption;
            }

            caption = caption ?? "";
            // The lookbehind counts a '#' as a tag only at the start of the text or after
            // whitespace, '(' or '['. "a#b" is ignored, but "(#b" counts.
            Match[] matches = Regex.Matches(caption, @"(?<![^\s(\[])#[\p{L}\p{M}\p{N}_]+").Cast<Match>().ToArray();
            var disclosures = new HashSet<string>(new[] {
                "#ad", "#sponsored", "#advertisement", "#paidpartnership", "#gifted", "#affiliate"
            }, StringComparer.OrdinalIgnoreCase);
            // Preserve mandatory disclosures ahead of SEO/visibility tags so
            // legally relevant content labels are not suppressed.
            var selected = new HashSet<string>(matches.Where(m => disclosures.Contains(m.Value)).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase).Take(maximum), StringComparer.OrdinalIgnoreCase);
            foreach (Match match in matches)
            {
                // Once the disclosures are in, the remaining places go to the earliest other tags.
                // A tag already in the set, in any letter case, takes no extra place. For
                // Facebook, "#travel #ad text #food" selects #ad first and then #travel.
                if (selected.Count >= maximum) break;
                selected.Add(match.Value);
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Consolidate a final tag-only paragraph, otherwise its body
            // becomes a stranded paragraph once those tags are converted to
            // ordinary words. Place any tags saved in the body beside the
            // already selected suffix tags contiguously after the final
            // sentence, without changing an unrelated front or middle tag.
            Match suffix = Regex.Match(caption, @"(?:^|\s)(?:#[\p{L}\p{M}\p{N}_]+\s*)+\z");
            // The suffix is a final run of tags, optionally spaced, that runs to the end of the
            // text. If the whole caption is tags, the body is empty and every tag is handled as
            // suffix.
            string bodyText = suffix.Success ? caption.Substring(0, suffix.Index) : caption;
            // In the body only the first occurrence of a selected tag keeps its '#'. A repeat, or
            // an unselected tag, is written as the bare word. The seen set records only the tags
            // kept in the body.
            string converted = Regex.Replace(bodyText, @"(?<![^\s(\[])#[\p{L}\p{M}\p{N}_]+",
                m => selected.Contains(m.Value) && seen.Add(m.Value) ? m.Value : m.Value.Substring(1));
            if (!suffix.Success) return converted;
            // Suffix tags already kept in the body are skipped, and so are repeats within the
            // suffix. The Where is lazy, so its seen.Add calls run only while string.Join
            // enumerates it below.
            IEnumerable<Match> suffixMatches = matches.Where(m => m.Index >= suffix.Index && seen.Add(m.Value));
            // In the suffix a selected tag keeps its '#', an unselected disclosure stays as a
            // plain word, and any other unselected tag is dropped. In the Facebook example above,
            // " #food" is the suffix and is dropped, so the result is "#travel #ad text".
            string hashtagRun = string.Join(" ", suffixMatches.Where(m => selected.Contains(m.Value) || disclosures.Contains(m.Value))
                .Select(m => selected.Contains(m.Value) ? m.Value : m.Value.Substring(1)));
            if (hashtagRun.Length == 0) return converted.TrimEnd();
            // The whitespace that opened the suffix, such as a blank line, is reused as the
            // separator, so the kept tags sit where the old run began.
            return converted + Regex.Match(suffix.Value, @"^\s*").Value + hashtagRun;
        }

        /// <summary>
        /// Throws when MetadataSourceHash is set and differs, ignoring letter case, from the
        /// video's current Hash. A blank MetadataSourceHash passes, so metadata never tied to a
        /// file version is not blocked.
        /// </summary>
        public void CheckMetadataSource()
        {
            if (!string.IsNullOrWhiteSpace(MetadataSourceHash) && !string.Equals(MetadataSourceHash, Hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The saved metadata belongs to a different version of this video. Review the video and its caption before uploading.");
        }

        public string Id { get; set; }
        public string WorkspaceId { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Hash { get; set; }
        public long Length { get; set; }
        public string Caption { get; set; }
        public List<string> SeoTags { get; set; }
        public List<string> Hashtags { get; set; }
        public string VisualSummary { get; set; }
        public bool AiGenerated { get; set; }
        public bool NeedsReview { get; set; }
        public string CreatorDescription { get; set; }
        public string MetadataSourceHash { get; set; }
        public DateTime? MetadataReviewedUtc { get; set; }
        public string AutomaticDraftConflictHash { get; set; }
        public bool RemovedFromLibrary { get; set; }
        public string CaptionSource { get; set; }
        public string CaptionSourceDigest { get; set; }
        public DateTime ModifiedUtc { get; set; }
        /// <summary>The saved first-frame thumbnail of the source, and whether the last save made one.</summary>
        public string ThumbnailPath { get; set; }
        public bool ThumbnailGenerated { get; set; }
        // The duration is saved as ticks, null while unknown; Duration is its TimeSpan form.
        public long? DurationTicks { get; set; }
        /// <summary>
        /// ScriptIgnore keeps this out of the JSON, so only DurationTicks is stored. Assigning null
        /// clears the ticks.
        /// </summary>
        [ScriptIgnore]
        public TimeSpan? Duration
        {
            get { return DurationTicks.HasValue ? TimeSpan.FromTicks(DurationTicks.Value) : (TimeSpan?)null; }
            set { DurationTicks = value.HasValue ? value.Value.Ticks : (long?)null; }
        }
        /// <summary>The length as m:ss, or h:mm:ss from an hour up; "length unknown" while not read.</summary>
        [ScriptIgnore]
        public string DurationText { get { return !Duration.HasValue ? "length unknown" : Duration.Value.ToString(Duration.Value.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss"); } }
        /// <summary>The title when one is set, otherwise the imported file name.</summary>
        [ScriptIgnore]
        public string DisplayName { get { return !string.IsNullOrWhiteSpace(Title) ? Title.Trim() : Name ?? System.IO.Path.GetFileNameWithoutExtension(Path ?? ""); } }
    }

    /// <summary>
    /// One planned post of a video to one platform, stored in AppState.Posts.
    /// </summary>
    public class ScheduledPost
    {
        public string Id { get; set; }
        public string WorkspaceId { get; set; }
        public string VideoId { get; set; }
        public string Platform { get; set; }
        // LocalTime is the schedule's wall-clock time in TimeZoneId.
        public string LocalTime { get; set; }
        public string TimeZoneId { get; set; }
        public string Status { get; set; }
        public bool Verified { get; set; }
        public string RemoteId { get; set; }
        public string Error { get; set; }
        // The SHA-256 of the source video this post sends, and the lower-case state the
        // publishing command records ("scheduled") beside the display Status.
        public string Sha256 { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// Per-workspace preferences. One instance per workspace lives in AppState.WorkspaceSettings,
    /// and the active workspace's instance is also AppState.Settings.
    /// </summary>
    public class Settings
    {
        public Dictionary<string, List<string>> YouTubePlaylists { get; set; }
        public string Folder { get; set; }
        // Source folders the user chose to ignore.
        public List<string> IgnoredSourceFolders { get; set; }
        public string TimeZoneId { get; set; }
        public List<string> Slots { get; set; }
        public int MaxPerDay { get; set; }
        public List<string> Platforms { get; set; }
        public string Provider { get; set; }
        public string ProviderModel { get; set; }
        public string ProviderEndpoint { get; set; }
        public string BrandVoice { get; set; }
        public bool NightlyEnabled { get; set; }
        public bool NightlyPlanningEnabled { get; set; }
        public string LastNightlyDate { get; set; }
        public bool AutoInspectVideos { get; set; }
        public bool DesktopChatEnabled { get; set; }
        public bool AutoDraftWithDesktopChat { get; set; }
        // The workspace these settings belong to; set when the workspace's settings are handed out.
        public string WorkspaceId { get; set; }
        public bool AiServiceChosen { get; set; }
        public long AiConnectionRevision { get; set; }
        public DateTime? AiConnectionVerifiedUtc { get; set; }
        public int SetupStep { get; set; }
        public bool SetupPaused { get; set; }
        public string SetupTopic { get; set; }
        public string SetupDirection { get; set; }
        public List<string> SetupTones { get; set; }
        public string SetupVideoId { get; set; }
        public TikTokReviewPreferences TikTokReview { get; set; }
        // While set, publishing forms leave the caption empty instead of filling in the saved one.
        public bool AutomaticCaption { get; set; }
        public bool? FacebookDisclosureDefault { get; set; }
        public bool FacebookAllowAnotherCopy { get; set; }
        public bool? InstagramAllowAnotherCopy { get; set; }
        public bool InstagramAppSchedulingAccepted { get; set; }
        public string SupporterAutomationMode { get; set; }
        public string SupporterAutomationPauseReason { get; set; }
        public List<string> SupporterPlatformOrder { get; set; }
        public List<string> SupporterPinnedPlatforms { get; set; }
        public bool SupporterViewChosen { get; set; }
        public bool AutoPublishDefaultsSet { get; set; }

        public bool AutoPublishMadeForKids { get; set; }

        public bool AutoPublishAiGenerated { get; set; }

        public bool AutoPublishAllowUnlinked { get; set; }

        /// <summary>
        /// JavaScriptSerializer builds objects through this constructor and then sets only the
        /// properties present in the JSON, so fields missing from an older save keep these
        /// defaults. TimeZoneId takes the machine's zone at the moment the object is created.
        /// </summary>
        public Settings()
        {
            AutoInspectVideos = true;
            Folder = "";
            TimeZoneId = TimeZoneInfo.Local.Id;
            Slots = new List<string> { "07:00", "19:00" };
            MaxPerDay = 2;
            Platforms = new List<string> { "YouTube", "Instagram", "Facebook", "TikTok" };
            Provider = "None";
            ProviderModel = "";
            ProviderEndpoint = "";
            BrandVoice = "Friendly, concise, relevant to the video.";
            NightlyEnabled = true;
        }
    }

    /// <summary>
    /// A line of the activity log. Store.Log fills only Utc, WorkspaceId and Message.
    /// </summary>
    public class ActivityEntry
    {
        public string PostUrl { get; set; }
        public string PostTitle { get; set; }
        public string PostStatus { get; set; }
        public string PostPlatform { get; set; }
        public string PostId { get; set; }
        public string PostAccount { get; set; }
        public string PostSourceHash { get; set; }
        public bool LinkDismissed { get; set; }
        public DateTime Utc { get; set; }
        public string Message { get; set; }
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
    }

    /// <summary>
    /// A calendar move of a remote post that is waiting to be applied. Times are kept as tick
    /// counts in public fields, which the serializer stores, while the DateTime views are marked
    /// ScriptIgnore.
    /// </summary>
    public class BoardMoveRequest
    {
        public string Workspace;
        public string Identity;
        public string Platform;
        public string Account;
        public string RemoteId;
        public DateTime BeforeUtc;
        public long AfterLocalTicks;
        public long TargetUtcTicks;
        // Keep the public date/time API while persisting one explicit,
        // stable integer.
        [ScriptIgnore]
        public DateTime AfterLocal
        {
            get { return new DateTime(AfterLocalTicks); }
            // Setting a new wall-clock time resets TargetUtcTicks to 0, so a UTC target converted
            // for an earlier time cannot be used with the new one.
            set { AfterLocalTicks = value.Ticks; TargetUtcTicks = 0; }
        }
        [ScriptIgnore]
        public DateTime? TargetUtc
        {
            // Returns null when the target is unset (0) or when the stored ticks fall outside
            // DateTime's range, for example a negative or oversized value read from JSON.
            get { return TargetUtcTicks > 0 && TargetUtcTicks <= DateTime.MaxValue.Ticks ? new DateTime(TargetUtcTicks, DateTimeKind.Utc) : (DateTime?)null; }
        }
        /// <summary>
        /// Converts the wall-clock time, rounded down to the minute, to UTC in the given zone
        /// through Engine.ToUtc. It assigns both tick fields directly, because the AfterLocal
        /// setter would reset the target.
        /// </summary>
        public void SetTarget(DateTime wallClock, string zoneId)
        {
            DateTime utc = Engine.ToUtc(wallClock.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), zoneId);
            // Seconds and smaller parts are dropped to match the minute-level string sent to
            // ToUtc, so 09:30:45 is stored as 09:30:00.
            AfterLocalTicks = wallClock.Date.AddHours(wallClock.Hour).AddMinutes(wallClock.Minute).Ticks;
            TargetUtcTicks = utc.Ticks;
        }
        /// <summary>
        /// Callers that need a target go through this method; a move without a valid UTC target
        /// throws instead of guessing a zone.
        /// </summary>
        public DateTime RequireTargetUtc()
        {
            if (!TargetUtc.HasValue) throw new InvalidOperationException("The original time zone for this pending move is unknown. Open the post’s platform details and choose a time.");
            return TargetUtc.Value;
        }
    }

    public class AppState
    {
        /// <summary>
        /// Empty collections and default settings for a brand-new library.
        /// CommandReleaseDestinations is left null here.
        /// </summary>
        public AppState()
        {
            Version = 1;
            PendingCalendarMoves = new List<BoardMoveRequest>();
            Workspaces = new List<Workspace>();
            Videos = new List<Video>();
            Posts = new List<ScheduledPost>();
            Activity = new List<ActivityEntry>();
            Settings = new Settings();
            WorkspaceSettings = new Dictionary<string, Settings>();
        }
        public int Version { get; set; }
        public string ActiveWorkspaceId { get; set; }
        public long Revision { get; set; }
        public DateTime SavedUtc { get; set; }
        /// <summary>
        /// The SHA-256 of state.json at the last load or save. It is not serialized; SaveTo
        /// compares it with the file on disk before overwriting.
        /// </summary>
        [ScriptIgnore] public string LoadedFingerprint { get; set; }
        public List<Workspace> Workspaces { get; set; }
        public List<Video> Videos { get; set; }
        public List<ScheduledPost> Posts { get; set; }
        public List<BoardMoveRequest> PendingCalendarMoves { get; set; }
        public List<CommandReleaseDestination> CommandReleaseDestinations { get; set; }
        public List<ActivityEntry> Activity { get; set; }
        public Settings Settings { get; set; }
        public Dictionary<string, Settings> WorkspaceSettings { get; set; }
        /// <summary>
        /// Null when ActiveWorkspaceId matches no workspace.
        /// </summary>
        [ScriptIgnore] public Workspace ActiveWorkspace { get { return Workspaces.FirstOrDefault(w => w.Id == ActiveWorkspaceId); } }
        public void Save() { Store.Save(this); }
        /// <summary>
        /// Returns the stored settings for a workspace, creating them on first request. An unknown
        /// active id reuses the current Settings object, so both places share one instance; any
        /// other unknown id gets new defaults. The object is stored, so later calls return the same
        /// instance. A null id makes the dictionary lookup throw.
        /// </summary>
        public Settings SettingsFor(string workspaceId)
        {
            Settings result;
            if (!WorkspaceSettings.TryGetValue(workspaceId, out result))
            {
                result = workspaceId == ActiveWorkspaceId ? Settings : new Settings();
                WorkspaceSettings[workspaceId] = result;
            }
            result.WorkspaceId = workspaceId;
            return result;
        }
        public static string NormalizeWorkspaceName(string name)
        {
            // Compatibility normalization keeps visually equivalent forms from
            // becoming duplicate names while preserving the creator's chosen words.
            return Regex.Replace((name ?? "").Normalize(NormalizationForm.FormKC).Trim(), @"\s+", " ");
        }
        /// <summary>
        /// Adds a uniquely named workspace without selecting it and without saving; the caller must
        /// Save. The license registration happens first, so if it throws, the list is unchanged.
        /// </summary>
        public Workspace AddWorkspace(string name)
        {
            name = NormalizeWorkspaceName(name);
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a creator name.");
            // Existing names are normalized the same way and compared ignoring case, so "cooking
            // show" clashes with a saved "Cooking  Show".
            if (Workspaces.Any(w => string.Equals(NormalizeWorkspaceName(w.Name), name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A creator named “" + name + "” already exists. Choose it from the creator menu or use a different name.");
            }

            var workspace = new Workspace { Id = Guid.NewGuid().ToString("N"), Name = name };
            DesktopLicense.Register(workspace.Id, workspace.Name);
            Workspaces.Add(workspace);
            return workspace;
        }
        /// <summary>
        /// Makes another workspace active. The license selection is called before the id is
        /// checked, so it runs even for an id that then throws.
        /// </summary>
        public void SelectWorkspace(string id)
        {
            DesktopLicense.Select(id);
            if (!Workspaces.Any(w => w.Id == id)) throw new ArgumentException("Workspace not found.");
            // Storing the current Settings under the outgoing id first keeps that object even if
            // Settings was replaced since it was last stored.
            if (!string.IsNullOrEmpty(ActiveWorkspaceId)) WorkspaceSettings[ActiveWorkspaceId] = Settings;
            Settings next;
            if (!WorkspaceSettings.TryGetValue(id, out next)) { next = new Settings(); WorkspaceSettings[id] = next; }
            ActiveWorkspaceId = id;
            next.WorkspaceId = id;
            Settings = next;
        }
    }

    /// <summary>
    /// Reads and writes the library file. Every file access runs under Gate, for threads in this
    /// process, and a StoreLease, for other processes.
    /// </summary>
    public static class Store
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Resolved once, when the class is first used. A failure here surfaces as a
        /// TypeInitializationException on any later use of Store.
        /// </summary>
        private static readonly string dataDirectory = ResolveDataDirectory();
        private static string ResolveDataDirectory()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(profile)) throw new IOException("Your Windows user profile could not be located.");
            // A linked directory, when DesktopLicense supplies one, overrides the folder under the
            // user profile.
            return DesktopLicense.LinkedDataDirectory ?? Path.Combine(profile, ".solleria-single-beta", DesktopLicense.AccountFolder);
        }

        public static string DataDirectory { get { return dataDirectory; } }

        /// <summary>
        /// Calling this early forces the data directory to be resolved at startup and stops if it
        /// came out blank.
        /// </summary>
        public static void InitializeStorage()
        {
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                throw new InvalidOperationException("Midnight could not locate your Windows data folder.");
            }
        }

        /// <summary>
        /// Writes a diagnostic JSON record into the application folder, not the data folder. Only
        /// IO and access errors are swallowed.
        /// </summary>
        public static void RecordStartupLocation(AppState state)
        {
            try
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup-location.json"),
                    Serializer().Serialize(new { Utc = DateTime.UtcNow, AppFolder = AppDomain.CurrentDomain.BaseDirectory, DataDirectory, SelectedWorkspaceId = state.ActiveWorkspaceId, WorkspaceCount = state.Workspaces.Count, VideoCount = state.Videos.Count }));
            }
            catch (IOException)
            {
                // The startup record is diagnostic evidence. It must never prevent
                // the app from reading or showing the user's library.
            }
            catch (UnauthorizedAccessException)
            {
                // Even if the app folder is read-only, continue to load the data.
            }
        }

        public static string StatePath { get { return Path.Combine(DataDirectory, "state.json"); } }

        /// <summary>
        /// The saved library as it is on disk now, read without changing anything; null when
        /// nothing is saved yet. A caller compares it with a later read to see whether the store
        /// changed meanwhile.
        /// </summary>
        public static MediaStoreSnapshot ReadSnapshot()
        {
            lock (Gate)
            {
                using (new StoreLease(DataDirectory))
                {
                    string path = StatePath;
                    string json;
                    try { json = File.ReadAllText(path, System.Text.Encoding.UTF8); }
                    catch (FileNotFoundException) { return null; }
                    catch (DirectoryNotFoundException) { return null; }
                    var state = Serializer().Deserialize<AppState>(json);
                    if (state == null) return null;
                    state.LoadedFingerprint = Fingerprint(path);
                    return new MediaStoreSnapshot(state);
                }
            }
        }

        /// <summary>
        /// A new serializer for each call. MaxJsonLength is raised to int.MaxValue so a large
        /// library is not rejected by the serializer's default length limit.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
        }

        /// <summary>
        /// Returns "missing" when the file is absent, otherwise the SHA-256 of its bytes as 64
        /// upper-case hex digits. The sentinel cannot equal a real hash.
        /// </summary>
        private static string Fingerprint(string path)
        {
            if (!File.Exists(path)) return "missing";
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        public static AppState Load()
        {
            return LoadFrom(DataDirectory);
        }

        /// <summary>
        /// Loads and validates the library from a directory. A damaged primary is replaced by a
        /// valid backup, a first run gets a default workspace, and missing lists are filled in.
        /// </summary>
        public static AppState LoadFrom(string directory)
        {
            lock (Gate)
            {
                using (new StoreLease(directory))
                {
                    AppState state = null;
                    Exception lastError = null;
                    string path = Path.Combine(directory, "state.json");
                    // The primary is tried first and the backup only when the primary is absent or
                    // rejected. A file that does not exist is skipped without recording an error.
                    foreach (string candidate in new[] { path, path + ".bak" })
                    {
                        string json;
                        try { json = File.ReadAllText(candidate, System.Text.Encoding.UTF8); }
                        catch (FileNotFoundException) { continue; }
                        catch (DirectoryNotFoundException) { continue; }

                        try
                        {
                            state = Serializer().Deserialize<AppState>(json);
                            // At least one workspace and non-null video and post lists are
                            // required; an empty file that deserializes to null also lands here.
                            if (state == null || state.Workspaces == null || state.Workspaces.Count == 0 || state.Videos == null || state.Posts == null)
                            {
                                throw new InvalidDataException("Invalid saved data.");
                            }
                            // Workspace ids must be non-blank and distinct under ordinal
                            // comparison, since selection and settings lookups match by exact id.
                            if (state.Workspaces.Any(w => w == null || string.IsNullOrWhiteSpace(w.Id)) || state.Workspaces.Select(w => w.Id).Distinct(StringComparer.Ordinal).Count() != state.Workspaces.Count)
                            {
                                throw new InvalidDataException("Saved creator workspaces are not uniquely identified.");
                            }
                            if (!string.IsNullOrEmpty(state.ActiveWorkspaceId) && !state.Workspaces.Any(w => w.Id == state.ActiveWorkspaceId))
                            {
                                throw new InvalidDataException("The last selected creator workspace is missing. Midnight will not substitute another creator.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only these exception types are treated as bad data that moves on to
                            // the backup. Anything else, such as an IO error, propagates at once.
                            if (!(ex is InvalidDataException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is OverflowException)) throw;
                            state = null;
                            lastError = ex;
                            continue;
                        }

                        // Activity must exist before Log below, which appends to it.
                        if (state.Activity == null) state.Activity = new List<ActivityEntry>();
                        // The backup becomes trusted again only after the damaged
                        // primary file has been preserved.
                        if (candidate != path)
                        {
                            // The log entry is in memory only; it reaches disk with the next save.
                            Log(state, "Recovered saved data from backup.");
                            string restorePath = path + ".restore-" + Guid.NewGuid().ToString("N");
                            try
                            {
                                File.Copy(candidate, restorePath);
                                if (File.Exists(path)) File.Replace(restorePath, path, path + ".corrupt-" + Guid.NewGuid().ToString("N"), true);
                                else File.Move(restorePath, path);
                            }
                            finally { if (File.Exists(restorePath)) File.Delete(restorePath); }
                        }
                        // The first candidate that passes validation wins, so a valid primary
                        // means the backup is never read.
                        break;
                    }

                    // Null here means both files were rejected (lastError set) or neither exists.
                    if (state == null)
                    {
                        if (lastError != null)
                        {
                            throw new InvalidDataException("Saved data and backup cannot be read. Your files were preserved at " + directory, lastError);
                        }

                        // A missing state.json and backup while saved account data
                        // exists is damage, not the first launch. Do not create a
                        // replacement that the next save would write over.
                        string[] managedContent = { "accounts", "meta-settings", "meta-connections", "tiktok-connections", "automatic-metadata" };
                        // Any file under one of these subfolders counts as existing account data;
                        // empty folders do not.
                        if (managedContent.Any(name =>
                            Directory.Exists(Path.Combine(directory, name)) &&
                            Directory.EnumerateFiles(Path.Combine(directory, name), "*", SearchOption.AllDirectories).Any()))
                        {
                            throw new InvalidDataException("Saved account data exists, but the workspace file is missing. Midnight has stopped instead of creating an empty replacement. Your saved files have not been changed.");
                        }

                        // First-run only.
                        state = new AppState();
                        // The first-run library has one default workspace, which becomes active.
                        var w = new Workspace { Id = Guid.NewGuid().ToString("N"), Name = "My workspace" };
                        state.Workspaces.Add(w);
                        state.ActiveWorkspaceId = w.Id;
                    }

                    if (state.Activity == null) state.Activity = new List<ActivityEntry>();
                    if (state.WorkspaceSettings == null) state.WorkspaceSettings = new Dictionary<string, Settings>();
                    if (state.Settings == null) state.Settings = new Settings();
                    DesktopLicense.Restore(state, !File.Exists(path));
                    // An empty ActiveWorkspaceId, or one that no longer matches after the license
                    // restore, falls back to the first workspace.
                    if (!state.Workspaces.Any(w => w.Id == state.ActiveWorkspaceId)) state.ActiveWorkspaceId = state.Workspaces.First().Id;
                    // Re-links the active workspace's dictionary entry to the Settings instance in
                    // use, as SaveTo and SelectWorkspace expect.
                    state.WorkspaceSettings[state.ActiveWorkspaceId] = state.Settings;
                    state.LoadedFingerprint = Fingerprint(path);
                    // Seed a missing first-run library only.
                    if (state.LoadedFingerprint == "missing") SaveTo(state, directory);
                    return state;
                }
            }
        }

        public static void Save(AppState state)
        {
            SaveTo(state, DataDirectory);
        }

        /// <summary>
        /// Writes the state atomically. Revision and SavedUtc advance only when the write succeeds,
        /// and the previous file is kept as state.json.bak for LoadFrom to fall back on.
        /// </summary>
        public static void SaveTo(AppState state, string directory)
        {
            lock (Gate)
            {
                using (new StoreLease(directory))
                {
                    Directory.CreateDirectory(directory);
                    state.WorkspaceSettings[state.ActiveWorkspaceId] = state.Settings;
                    string path = Path.Combine(directory, "state.json");
                    string disk = Fingerprint(path);
                    // The file must still be the one this state was loaded from. A state that was
                    // never loaded may only create a new file. If another process saved in
                    // between, the hashes differ and nothing is written.
                    if (state.LoadedFingerprint != null && state.LoadedFingerprint != disk ||
                        state.LoadedFingerprint == null && disk != "missing")
                    {
                        throw new InvalidOperationException("The media library changed outside this window. Your current changes were not saved, and the newer library was preserved. Restart M&M before making more changes.");
                    }
                    // The temporary file sits beside the target with a unique name, so Replace or
                    // Move stays within one folder and never meets a leftover file.
                    string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    long previousRevision = state.Revision;
                    DateTime previousSavedUtc = state.SavedUtc;
                    bool created = false;
                    try
                    {
                        // Revision and SavedUtc are advanced before serializing so the written
                        // file carries them; the catch block puts them back if the write fails.
                        state.Revision += 1L;
                        state.SavedUtc = DateTime.UtcNow;
                        byte[] payload = new System.Text.UTF8Encoding(false).GetBytes(Serializer().Serialize(state));
                        // CreateNew fails if the file exists. The created flag ensures the catch
                        // block deletes only a file this call made. Flush(true) pushes the bytes
                        // to disk before the swap.
                        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            created = true;
                            stream.Write(payload, 0, payload.Length);
                            stream.Flush(true);
                        }
                        // Replace swaps the new file in and moves the old one to .bak in a single
                        // step.
                        if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                        else File.Move(temp, path);
                    }
                    catch
                    {
                        state.Revision = previousRevision;
                        state.SavedUtc = previousSavedUtc;
                        if (created) try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        throw;
                    }
                    // The new hash becomes the baseline, so the next save from this same state
                    // passes the conflict check.
                    state.LoadedFingerprint = Fingerprint(path);
                }
            }
        }

        // A short-lived same-user lease serializes separate processes that
        // write the library. If another writer exits without releasing it,
        // the abandoned lease is reacquired without discarding on-disk data.
        private sealed class StoreLease : IDisposable
        {
            private readonly System.Threading.Mutex mutex;
            private bool held;
            public StoreLease(string directory)
            {
                string key;
                // The key is a hash of the full, upper-cased path, so different spellings or
                // letter cases of one directory share a mutex, and the path's separators stay out
                // of the mutex name.
                using (var sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(directory).ToUpperInvariant()))).Replace("-", "");
                mutex = new System.Threading.Mutex(false, @"Local\SolleRia.Store." + key);
                // Waits at most five seconds. An AbandonedMutexException still grants ownership,
                // so the lease counts as held.
                try { held = mutex.WaitOne(5000); }
                catch (System.Threading.AbandonedMutexException) { held = true; }
                if (!held) { mutex.Dispose(); throw new IOException("The media library is being saved by another process. Try again."); }
            }
            /// <summary>
            /// The mutex is released only if it was acquired. held is cleared so a second Dispose
            /// does not release it again.
            /// </summary>
            public void Dispose() { if (held) { mutex.ReleaseMutex(); held = false; } mutex.Dispose(); }
        }

        /// <summary>
        /// Logs against the active workspace.
        /// </summary>
        public static void Log(AppState state, string message)
        {
            Log(state, message, state.ActiveWorkspaceId);
        }

        public static void Log(AppState state, string message, string workspaceId)
        {
            state.Activity.Add(new ActivityEntry { Utc = DateTime.UtcNow, WorkspaceId = workspaceId, Message = message });
            // Only the newest 10000 entries are kept. Adding the 10001st removes the single oldest
            // entry at index 0.
            if (state.Activity.Count > 10000)
            {
                state.Activity.RemoveRange(0, state.Activity.Count - 10000);
            }
        }
    }

    /// <summary>
    /// The state of sending one video, identified by its source hash, to one platform account, with
    /// its retry and checking counters.
    /// </summary>
    public sealed class CommandReleaseDestination
    {
        public string WorkspaceId { get; set; }
        public string SourceHash { get; set; }
        public string VideoId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public long OriginalUtcTicks { get; set; }
        public long TargetUtcTicks { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string LastAttempt { get; set; }
        public int SubmissionAttempts { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public int Checks { get; set; }
        public DateTime NextCheckUtc { get; set; }
        public bool Moving { get; set; }
        public string MoveActionId { get; set; }
        public bool ExplicitRelease { get; set; }
        public bool KeepExistingTime { get; set; }
        public bool RecoveryPaused { get; set; }
        /// <summary>
        /// Covered, Scheduled and Published are the finished states; every other status, null
        /// included, is still pending.
        /// </summary>
        internal bool Finished { get { return Status == "Covered" || Status == "Scheduled" || Status == "Published"; } }

        /// <summary>
        /// Summarizes the unfinished rows by group, or returns empty when every row is finished. A
        /// paused recovery overrides the status, and statuses not named here, such as "Check
        /// delivery" or "Manual", fall into "need review".
        /// </summary>
        internal static string PendingSummary(IEnumerable<CommandReleaseDestination> rows, string empty)
        {
            var groups = rows.Where(r => !r.Finished).GroupBy(r =>
                r.RecoveryPaused ? "need review" :
                r.Status == "Scheduled in MM" ? "scheduled in MM" :
                r.Status == "Dispatching" ? "in progress" :
                r.Status == "Held" ? "on hold" : "need review");
            var parts = groups.Select(g => g.Count() + " " +
                (g.Key == "need review" && g.Count() == 1 ? "needs review" : g.Key)).ToList();
            return parts.Count == 0 ? empty : string.Join(" · ", parts);
        }
        /// <summary>
        /// True for statuses whose delivery outcome is still open.
        /// </summary>
        internal bool CheckFirst
        {
            get
            {
                return Status == "Dispatching" || Status == "Check delivery" ||
                    Status == "Manual" || Status == "Scheduled in MM";
            }
        }

        /// <summary>
        /// A manual handoff is allowed only for a held row that was never submitted and is not
        /// being moved.
        /// </summary>
        internal bool CanStartManualHandoff
        {
            get { return Status == "Held" && SubmissionAttempts == 0 && !Moving; }
        }
    }

    /// <summary>
    /// Exposes only the fingerprint of the state read by ReadSnapshot. Comparing two snapshots'
    /// fingerprints shows whether state.json changed in between, with null standing for a missing
    /// file.
    /// </summary>
    public sealed class MediaStoreSnapshot
    {
        private readonly AppState state;
        public MediaStoreSnapshot(AppState state) { this.state = state; }
        public string Fingerprint { get { return state.LoadedFingerprint; } }
    }

    public class ExternalScheduleReservation
    {
        public string ReservationKey { get; set; }
        public string RemoteId { get; set; }
        public DateTime Utc { get; set; }
        public bool Verified { get; set; }
    }

}
