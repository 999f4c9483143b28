/*
 * Gating and display helpers for two flows: paid automatic video review and replies to supporter
 * comments. The review store builds a repository on every call. The repository keeps at most one
 * DPAPI-protected record per workspace and source hash, and guards each one with a per-key named
 * mutex. A caller must call Begin before sending anything. It then finishes that attempt with
 * Complete or Fail, using the attempt id that Begin returned. A retry is allowed only from
 * NeedsAttention, and only with the failed attempt's id. The supporter types describe comments,
 * read sources and inbox limits. They also move a reply from Queued to Sending, and then to Sent
 * or Unconfirmed, only when the row still matches what the caller saw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public static class OverviewPresentation
    {
        /// <summary>
        /// Returns the distinct platforms whose coverage status is Scheduled or Published, sorted
        /// ordinally. For example, YouTube Published, TikTok Scheduled and YouTube Scheduled give
        /// ["TikTok", "YouTube"]. Any other status contributes nothing.
        /// </summary>
        public static System.Collections.Generic.List<string> Destinations(
            Video video, AppState state, InboxVideoCoverage coverage)
        {
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Coverage counts only when it is bound to this exact workspace, video id and source
            // hash and is not flagged. Otherwise the list is empty rather than borrowed from
            // another video or version.
            if (video != null && coverage != null && !coverage.SourceNeedsReview &&
                coverage.WorkspaceId == video.WorkspaceId && coverage.VideoId == video.Id &&
                coverage.SourceHash == video.Hash)
            {
                foreach (var p in coverage.Platforms.Where(p =>
                    p.Status == "Scheduled" || p.Status == "Published")) names.Add(p.Platform);
            }
            // Ordinal ordering keeps the list stable across cultures, with uppercase names sorting
            // before lowercase ones.
            return names.OrderBy(name => name, StringComparer.Ordinal).ToList();
        }

        // Provenance is stability, not visible text. Duplicate filenames stay distinct.
        public static string SourceKey(Video video, string fallback)
        {
            // Without a well-formed 64-character hex hash, the key falls back to "video:" plus
            // workspace|id, or "video:" plus the fallback when there is no video.
            if (video == null ||
                !Regex.IsMatch(video.Hash ?? "", "^[a-fA-F0-9]{64}$"))
                return "video:" + (video == null ? fallback : (video.WorkspaceId + "|" + video.Id));
            // The hash is lowercased so that "AB…" and "ab…" give one key. For example, workspace
            // w1 with hash "ABC…" becomes "w1|sha256:abc…".
            return video.WorkspaceId + "|sha256:" + video.Hash.ToLowerInvariant();
        }

        /// <summary>
        /// True only for a video with a blank title when coverage offers no usable matched title:
        /// there is no coverage, its title is blank, or its source is flagged for review.
        /// </summary>
        public static bool NeedsTitle(Video video, InboxVideoCoverage coverage)
        {
            return video != null && string.IsNullOrWhiteSpace(video.Title) &&
                (coverage == null || string.IsNullOrWhiteSpace(coverage.MatchedTitle) ||
                 coverage.SourceNeedsReview);
        }

        /// <summary>
        /// The review flag overrides any status, so a flagged source never shows as scheduled or
        /// published.
        /// </summary>
        public static string Label(string status, bool sourceNeedsReview)
        {
            if (sourceNeedsReview) return "Source needs review";
            return status == "Scheduled" ? "Observed schedule" :
                   status == "Published" ? "Observed publication" : "Not yet verified";
        }
    }

    // Private local vault for hosted, paid video understanding.
    // Only the current local Windows user can open its protected records.
    public sealed class AutoMetadataReviewRecord
    {
        public string WorkspaceId { get; set; }
        public string SourceHash { get; set; }
        /// <summary>
        /// Issued by Begin. Complete and Fail accept only the id of the attempt that is currently
        /// Reviewing.
        /// </summary>
        public string AttemptId { get; set; }
        public string Status { get; set; } // Reviewing | Complete | NeedsAttention
        /// <summary>
        /// Set by Fail, and kept only until a retry replaces the whole record.
        /// </summary>
        public string ReasonCode { get; set; }
        public VideoReviewMetadata Metadata { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    public static class AutoMetadataReviewStore
    {
        /// <summary>
        /// A new repository is built on every call, rooted under Store.DataDirectory. No state
        /// lives between calls, so all coordination rests on the repository's files and named
        /// mutex.
        /// </summary>
        private static AutoMetadataReviewRepository Repository()
        {
            return new AutoMetadataReviewRepository(Path.Combine(Store.DataDirectory, "automatic-metadata"));
        }

        public static AutoMetadataReviewRecord Load(string workspace, string hash)
        { return Repository().Load(workspace, hash); }

        /// <summary>
        /// Returns the new attempt id, which the caller must pass on to Complete or Fail for this
        /// source.
        /// </summary>
        public static string Begin(string workspace, string hash, string retryAttempt = null)
        { return Repository().Begin(workspace, hash, retryAttempt); }

        public static void Complete(string workspace, string hash, string attemptId, VideoReviewMetadata metadata)
        { Repository().Complete(workspace, hash, attemptId, metadata); }

        public static void Fail(string workspace, string hash, string attemptId, string code)
        { Repository().Fail(workspace, hash, attemptId, code); }

        /// <summary>
        /// True when a video is held back from automatic review: automatic review is off, the
        /// source is not a verified version, or an earlier attempt for it is unresolved or
        /// unreadable, which must never be charged again unasked. A completed review is reused.
        /// </summary>
        public static bool NeedsReview(Video video, Settings settings)
        {
            // Missing settings, automatic review turned off, or a source that is not a reviewed
            // version all hold the video back before any storage is read.
            if (settings == null || !settings.AutoInspectVideos || !ReviewedVersion(video))
                return true;
            try
            {
                // No record means a fresh source that may proceed, and a Complete record is
                // reused. A Reviewing or NeedsAttention record holds the video back.
                var record = Load(video.WorkspaceId, video.Hash);
                return record != null && record.Status != "Complete";
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException) { return true; }
        }

        // A reviewed source version: not flagged for review, in a workspace, with a SHA-256 hash.
        static bool ReviewedVersion(Video video)
        {
            return video != null &&
                !video.NeedsReview &&
                !string.IsNullOrWhiteSpace(video.WorkspaceId) &&
                Regex.IsMatch(video.Hash ?? "", "^[a-fA-F0-9]{64}$");
        }

        /// <summary>
        /// Throws unless the file on disk still matches the import: it must exist with the same
        /// length and persisted write time, and its SHA-256 must equal the stored hash.
        /// </summary>
        public static void Verify(Video video)
        {
            if (!ReviewedVersion(video))
                throw new InvalidOperationException("Choose a reviewed source version.");

            var file = new FileInfo(video.Path);
            if (!file.Exists ||
                file.Length != video.Length ||
                !SourceMetadata.SamePersistedWriteTime(file.LastWriteTimeUtc, video.ModifiedUtc))
                throw new InvalidOperationException("Source changed since import.");
            // The write time is captured before hashing so that a change made while the stream is
            // read can be detected afterwards.
            var before = file.LastWriteTimeUtc;

            string digest;
            // FileShare.Read lets other readers in but refuses handles that want write access
            // while the digest is computed.
            using (var stream = new System.IO.FileStream(video.Path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                digest = Hex(sha.ComputeHash(stream));
            // FileInfo caches its properties, so Refresh is required before comparing the
            // post-hash length and write time.
            file.Refresh();
            // The comparison ignores case because the stored hash may be uppercase, while Hex
            // always yields lowercase.
            if (!string.Equals(digest, video.Hash, StringComparison.OrdinalIgnoreCase) ||
                file.Length != video.Length || file.LastWriteTimeUtc != before)
                throw new InvalidOperationException("Source bytes changed since import.");
        }

        /// <summary>
        /// BitConverter gives "AB-01"-style text, so dashes are removed and the result lowercased.
        /// For example, {0xAB, 0x01} becomes "ab01", and a 32-byte SHA-256 becomes 64 characters.
        /// </summary>
        internal static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }

    // Data-safe implementation. Absence is never a usable review.
    public sealed class AutoMetadataReviewRepository
    {
        /// <summary>
        /// The full path makes relative and absolute spellings of the same folder produce the same
        /// mutex name.
        /// </summary>
        public AutoMetadataReviewRepository(string directory)
        { this.directory = Path.GetFullPath(directory); }

        private static string Digest(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return AutoMetadataReviewStore.Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)));
        }

        private static JavaScriptSerializer Json()
        {
            // Caps the JSON size and nesting depth accepted when a record is read back.
            return new JavaScriptSerializer { MaxJsonLength = 100000, RecursionLimit = 32 };
        }

        private string Key(string w, string h)
        {
            // The workspace must be non-blank, at most 128 characters, and free of control
            // characters. The hash must be exactly 64 hex characters.
            if (string.IsNullOrWhiteSpace(w) || w.Length > 128 ||
                w.Any(char.IsControl) ||
                !Regex.IsMatch(h ?? "", "^[a-fA-F0-9]{64}$"))
                throw new ArgumentException("Invalid creator or source binding.");
            // The key is a SHA-256 of "workspace|lowercased hash". Workspace text therefore never
            // reaches a file or mutex name, and both hash cases map to one record.
            return Digest(w + "|" + h.ToLowerInvariant());
        }

        private string FileName(string w, string h)
        {
            return Path.Combine(directory, Key(w, h) + ".vault");
        }

        private T Locked<T>(string w, string h, Func<T> action)
        {
            // The Local\ prefix scopes the mutex to the session. Including the directory digest
            // keeps separate data folders from blocking each other, and one key is shared by every
            // process working on that record.
            var name = "Local\\MMM.AutoMetadata." + Digest(directory) + Key(w, h);
            using (var gate = new System.Threading.Mutex(false, name))
            {
                bool owns = false;
                try
                {
                    // AbandonedMutexException still grants ownership, after a previous holder
                    // exited without releasing, so the work proceeds.
                    try { owns = gate.WaitOne(TimeSpan.FromSeconds(15)); }
                    catch (System.Threading.AbandonedMutexException) { owns = true; }
                    // A wait of more than 15 seconds becomes an InvalidOperationException, which
                    // NeedsReview treats as held back.
                    if (!owns)
                        throw new InvalidOperationException("Another source review is busy. Try again shortly.");
                    return action();
                }
                finally { if (owns) gate.ReleaseMutex(); }
            }
        }

        private AutoMetadataReviewRecord Read(string w, string h)
        {
            var file = FileName(w, h);
            // An absent file is the only case that yields null. Every other failure below becomes
            // one InvalidOperationException.
            if (!File.Exists(file)) return null;
            try
            {
                // Only the same Windows user, with the same entropy bytes, can unprotect the file.
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(file), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var r = Json().Deserialize<AutoMetadataReviewRecord>(System.Text.Encoding.UTF8.GetString(plain));
                // The decrypted record must name this exact workspace and hash, have an attempt
                // id, and hold a known status. This catches a vault file renamed or copied under
                // another key.
                if (r == null || r.WorkspaceId != w ||
                    !string.Equals(r.SourceHash, h, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(r.AttemptId) ||
                    !new[] { "Reviewing", "Complete", "NeedsAttention" }.Contains(r.Status))
                    throw new InvalidOperationException();
                return r;
            }
            catch
            { throw new InvalidOperationException("Saved source review could not be verified. It will not be charged again automatically."); }
        }

        /// <summary>
        /// The record is serialized and protected first, then written in full to a uniquely named
        /// temp file. Only after that is it swapped into place, so the vault file is replaced whole
        /// and never left half-written.
        /// </summary>
        private void Write(AutoMetadataReviewRecord r)
        {
            Directory.CreateDirectory(directory);
            var file = FileName(r.WorkspaceId, r.SourceHash);
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var plain = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(r));
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                plain, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try
            {
                // CreateNew fails rather than reuse an existing temp file, and Flush(true) pushes
                // the bytes to disk before the swap.
                using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(protectedBytes, 0, protectedBytes.Length);
                    stream.Flush(true);
                }
                // The existence check and move are only race-free because every caller of Write
                // holds the record's mutex.
                if (File.Exists(file)) File.Replace(temp, file, null, true);
                else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        // Returns null for a fresh source. Throws on corrupt provenance rather
        // than silently permitting another hosted-service use.
        public AutoMetadataReviewRecord Load(string w, string h)
        {
            // Reading under the same lock keeps a load from interleaving with another process's
            // Begin, Complete or Fail.
            return Locked(w, h, () => Read(w, h));
        }

        // Allocate one billable attempt before transmitting. A start fails
        // whenever a record already exists. Only a current failed attempt may
        // be retried explicitly. Completed results are never repeated silently.
        public string Begin(string w, string h, string retryAttempt = null)
        {
            return Locked(w, h, () =>
            {
                var current = Read(w, h);
                // A retry must name the current NeedsAttention attempt. For example, after Fail on
                // a1, Begin(w, h, "a1") creates a2. A second Begin(w, h, "a1") then throws,
                // because the record is now Reviewing.
                if (retryAttempt != null &&
                    (current == null || current.Status != "NeedsAttention" ||
                     current.AttemptId != retryAttempt))
                    throw new InvalidOperationException("This review has changed. Check its current status.");

                // Without a retry id, any existing record blocks a new start, whether it is
                // Complete, Reviewing or NeedsAttention.
                if (current != null && retryAttempt == null)
                    throw new InvalidOperationException(current.Status == "Complete"
                        ? "Reuse the completed visual review."
                        : "This source already has an unresolved review attempt. Automatic repeat billing is blocked.");

                // The record is built fresh, so a retry drops the previous ReasonCode and
                // metadata.
                var record = new AutoMetadataReviewRecord
                {
                    WorkspaceId = w,
                    SourceHash = h.ToLowerInvariant(),
                    AttemptId = Guid.NewGuid().ToString("N"),
                    Status = "Reviewing",
                    UpdatedUtc = DateTime.UtcNow
                };
                Write(record);
                return record.AttemptId;
            });
        }

        /// <summary>
        /// Resolves the record only for the attempt that is still Reviewing. An id replaced by a
        /// retry, or one already finished, is refused.
        /// </summary>
        private AutoMetadataReviewRecord Attempt(string w, string h, string a)
        {
            var current = Read(w, h);
            if (current == null || current.Status != "Reviewing" || current.AttemptId != a)
                throw new InvalidOperationException("Review attempt does not match this source.");
            return current;
        }

        // Only the current reviewing attempt may store a result, and only
        // with provenance matching this creator and source.
        public void Complete(string w, string h, string a, VideoReviewMetadata m)
        {
            Locked(w, h, () =>
            {
                var current = Attempt(w, h, a);
                // Besides the workspace, hash and video id binding, this enforces several limits.
                // The title must be non-blank and at most 100 characters. The description must be
                // present, at most 5000 characters. There may be at most 6 hashtags and 30 SEO
                // tags. There must be 1 to 8 sampled frames with exactly as many finite,
                // non-negative sample times. Audio must not be marked reviewed. ReviewedUtc must
                // be UTC-kind and no more than a minute ahead. For example, 3 frames with times
                // [0, 2.5, 5] pass, but [0, 2.5] fails.
                if (m == null || m.WorkspaceId != w ||
                    !string.Equals(m.SourceHash, h, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(m.VideoId) ||
                    string.IsNullOrWhiteSpace(m.Title) || m.Title.Length > 100 ||
                    m.Description == null || m.Description.Length > 5000 ||
                    m.Hashtags == null || m.Hashtags.Count > 6 ||
                    m.SeoTags == null || m.SeoTags.Count > 30 ||
                    m.Limitations == null || m.SampledFrameCount < 1 ||
                    m.SampledFrameCount > 8 || m.AudioReviewed ||
                    m.SampleTimes == null || m.SampleTimes.Count != m.SampledFrameCount ||
                    m.SampleTimes.Any(x => double.IsNaN(x) || double.IsInfinity(x) || x < 0) ||
                    !(m.ReviewedUtc.Kind == DateTimeKind.Utc) ||
                    m.ReviewedUtc > DateTime.UtcNow.AddMinutes(1))
                    throw new InvalidOperationException("Visual review provenance does not match this creator and source.");
                current.Metadata = m;
                current.Status = "Complete";
                current.UpdatedUtc = DateTime.UtcNow;
                Write(current);
                return true;
            });
        }

        // Editing the complete card's useful metadata must not make the paid
        // evidence used to produce it look incomplete. Provenance and sampled
        // frame limitations remain exactly as reviewed.
        public void UpdateCopy(string w, string h, string title, string description)
        {
            // Revised copy is checked before the lock is taken. The description must be non-blank
            // and at most 3500 characters, which is tighter than Complete's 5000.
            if (string.IsNullOrWhiteSpace(title) || title.Length > 100 ||
                string.IsNullOrWhiteSpace(description) || description.Length > 3500)
                throw new ArgumentException("Invalid revised copy.");
            Locked(w, h, () =>
            {
                var current = Read(w, h);
                // Only a Complete record may be edited. Status, provenance and the other metadata
                // fields are left exactly as stored.
                if (current == null || current.Status != "Complete")
                    throw new InvalidOperationException("A completed visual review is required.");
                current.Metadata.Title = title;
                current.Metadata.Description = description;
                current.UpdatedUtc = DateTime.UtcNow;
                Write(current);
                return true;
            });
        }

        public void Fail(string w, string h, string a, string code)
        {
            // The code must start with a letter, followed by up to 79 letters, digits, underscores
            // or hyphens. For example, "Timeout_2" passes and "2fast" fails.
            if (!Regex.IsMatch(code ?? "", "^[A-Za-z][A-Za-z0-9_-]{0,79}$"))
                throw new ArgumentException("Use a safe review reason code.");
            Locked(w, h, () =>
            {
                // Only the current Reviewing attempt can be failed. After that, NeedsAttention is
                // the one state from which Begin accepts a retry.
                var current = Attempt(w, h, a);
                current.Status = "NeedsAttention";
                current.ReasonCode = code;
                current.UpdatedUtc = DateTime.UtcNow;
                Write(current);
                return true;
            });
        }

        private readonly string directory;
        /// <summary>
        /// These bytes are mixed into every protect and unprotect call. Changing them makes every
        /// existing vault file fail verification in Read.
        /// </summary>
        private static readonly byte[] Entropy =
            System.Text.Encoding.UTF8.GetBytes("SolleRia.auto-metadata.v1");
    }

    internal sealed class SupporterConversation
    {
        public string Name, Initials, Platform, Age, Post, Comment, Reply;
        public bool Sent;

        /// <summary>
        /// Builds a fresh list of six fixed sample conversations on each call. Two of them are
        /// marked Sent.
        /// </summary>
        public static List<SupporterConversation> Demo()
        {
            return new List<SupporterConversation>
            {
                new SupporterConversation { Name = "Maya Chen", Initials = "MC", Platform = "Instagram", Age = "2m ago", Post = "The errand was milk.", Comment = "The passenger seat energy is unmatched 😂", Reply = "A simple milk run turned into a whole side quest 😂" },
                new SupporterConversation { Name = "Jordan", Initials = "JD", Platform = "TikTok", Age = "5m ago", Post = "Missed rehearsal. Became the lead.", Comment = "Not you knowing every single step 😭", Reply = "The rehearsal was optional. The commitment was not 😂" },
                new SupporterConversation { Name = "Denise Williams", Initials = "DW", Platform = "Facebook", Age = "8m ago", Post = "Dressed like I’m buying the bakery.", Comment = "This made my day after a long shift. Thank you!", Reply = "Glad I could bring a little laugh to your day, Denise. Hope you get some well-earned rest 💚", Sent = true },
                new SupporterConversation { Name = "Alex R.", Initials = "AR", Platform = "YouTube", Age = "12m ago", Post = "Fresh air was a terrible suggestion.", Comment = "Is this AI? The scene looks unreal.", Reply = "Yes! It’s an AI-generated scene featuring my likeness. The side-quest energy is all me 😂" },
                new SupporterConversation { Name = "Sam Rivera", Initials = "SR", Platform = "Instagram", Age = "18m ago", Post = "The gym had no dress code.", Comment = "The scrubs are the whole outfit 🔥", Reply = "Ready for rounds. Accidentally ready for the runway too 😂", Sent = true },
                new SupporterConversation { Name = "Kris", Initials = "KL", Platform = "TikTok", Age = "24m ago", Post = "One button into my DJ career.", Comment = "We need a part two of this!", Reply = "One button in and you’re already booking the sequel 😂" }
            };
        }
    }

    public static class SupporterWindow
    {
        public static bool Contains(DateTime created, DateTime now, int days)
        {
            // A days value of 0 means no limit. Otherwise the time must be set and fall between
            // now minus days and now. For example, with 7 days, 3 days ago passes, while 8 days
            // ago, any future time, or MinValue fails.
            return days == 0 || (created != DateTime.MinValue && created >= now.AddDays(-days) && created <= now);
        }
    }

    public sealed class SupporterComment
    {
        // Comments are keyed by Platform + Account + Id.
        public string Workspace { get; set; }
        public string Account { get; set; }
        public string Platform { get; set; }
        public string Id { get; set; }
        public string PostId { get; set; }
        public string PostTitle { get; set; }
        public string Author { get; set; }
        public string AuthorAvatarUrl { get; set; }
        public string CreatorAvatarUrl { get; set; }
        public string Text { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string Draft { get; set; }
        public string SentText { get; set; }
        public string SentId { get; set; }
        public string SendState { get; set; } // Sending | Unconfirmed
        public bool CanReply { get; set; }
        public bool Missing { get; set; }
        public DateTime ObservedUtc { get; set; }
        /// <summary>
        /// The composite key that ties a stored row to a live one. Snapshot checks compare it, so
        /// two rows match only when platform, account and id all agree.
        /// </summary>
        public string Key { get { return Platform + "|" + Account + "|" + Id; } }
        // The Page or account the comment was read through, and the comment a reply goes under:
        // the comment itself unless the platform reported a thread parent.
        public string PageId { get; set; }
        string parentCommentId;
        /// <summary>
        /// An empty or unset parent falls back to the comment's own id, so a reply always has a
        /// target.
        /// </summary>
        public string ParentCommentId { get { return string.IsNullOrEmpty(parentCommentId) ? Id : parentCommentId; } set { parentCommentId = value; } }
        // Draft bookkeeping: which service and prompt version wrote it, and why a row waits.
        public int DraftVersion { get; set; }
        public string DraftProvider { get; set; }
        public string DraftModel { get; set; }
        public string DraftContext { get; set; }
        public string RetryReason { get; set; }
        public bool NeedsAttention { get; set; }
        // One send at a time: the claim is the id of the send under way.
        public string SendClaim { get; set; }
        public string SendRoute { get; set; }
        public string DeliveryError { get; set; }
        public string Error { get; set; }
        public bool Responded { get; set; }
        public bool Success { get; set; }
        public string Response { get; set; }
        /// <summary>
        /// Changes whenever the comment text, its draft or its send state changes, so work begun
        /// on one version can tell that the row moved on meanwhile.
        /// </summary>
        [ScriptIgnore]
        public string Edited
        {
            get
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return AutoMetadataReviewStore.Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                        string.Join("\u0001", Text ?? "", Draft ?? "", SentId ?? "", SendState ?? "", Missing ? "1" : "0"))));
            }
        }
        /// <summary>Missing, Sent, the send state under way, else Queued for a reply.</summary>
        [ScriptIgnore]
        public string Status
        {
            // Precedence runs Missing, then SentId, then any SendState, then Queued. A row with a
            // SentId reads Sent even if SendState still says Unconfirmed.
            get { return Missing ? "Missing" : !string.IsNullOrEmpty(SentId) ? "Sent" : !string.IsNullOrEmpty(SendState) ? SendState : "Queued"; }
        }
    }

    public sealed class SupporterSource
    {
        // Never write refresh-only volatile state into the local archive.
        [ScriptIgnore]
        public bool RefreshFailed { get; set; }
        /// <summary>
        /// Only sources with an account count. For example, a failed YouTube source, an incomplete
        /// Instagram source and a TikTok source give "Couldn’t refresh YouTube. Partial comment
        /// history for Instagram." The result is empty when there is nothing to report.
        /// </summary>
        internal static string RefreshLimitations(IEnumerable<SupporterSource> results)
        {
            var connected = results.Where(s => !string.IsNullOrEmpty(s.Account)).ToList();
            if (connected.Count == 0) return "Open Accounts to enable comment access.";
            var failed = connected.Where(s => s.RefreshFailed).Select(s => s.Platform).OrderBy(p => p).ToList();
            // TikTok is never listed as partial, because its text is never read through this
            // connection.
            var partial = connected.Where(s => !s.RefreshFailed && !s.Complete && s.Platform != "TikTok")
                .Select(s => s.Platform).OrderBy(p => p).ToList();
            var notes = new List<string>();
            if (failed.Count > 0) notes.Add("Couldn’t refresh " + string.Join(", ", failed) + ".");
            if (partial.Count > 0) notes.Add("Partial comment history for " + string.Join(", ", partial) + ".");
            // The TikTok note appears only when every connected source is TikTok and none failed.
            if (connected.All(s => s.Platform == "TikTok") && failed.Count == 0)
                notes.Add("TikTok comment text is unavailable through this connection.");
            return string.Join(" ", notes);
        }
        public string Platform { get; set; }
        public string Account { get; set; }
        public string Message { get; set; }
        public bool Complete { get; set; }
        public DateTime? WindowStartUtc { get; set; }
        public DateTime? ReceivedUtc { get; set; }
        public List<SupporterComment> Comments { get; set; }
        public SupporterSource() { Comments = new List<SupporterComment>(); }
    }

    public sealed class SupporterInbox
    {
        public string Workspace { get; set; }
        public List<SupporterComment> Comments { get; set; }
        public List<SupporterSource> Sources { get; set; }
        public SupporterInbox() { Comments = new List<SupporterComment>(); Sources = new List<SupporterSource>(); }
        /// <summary>
        /// Returns null when the last read fully covers the requested range. Otherwise it returns
        /// the first applicable reason, in the order checked below.
        /// </summary>
        public string ReadLimitation(string platform, string account, int days, DateTime now, bool studioSignedIn = false)
        {
            if (string.IsNullOrEmpty(account))
            {
                if (studioSignedIn && platform == "TikTok")
                    return "Signed in to Studio. TikTok comment text is unavailable through this connection.";
                return studioSignedIn ? "Signed in to Studio. Enable comment access in Accounts." : "Comment access is not connected.";
            }
            var source = Sources.FirstOrDefault(s => s.Platform == platform && s.Account == account);
            // A TikTok source's own message takes priority. The range check is never reached for
            // TikTok.
            if (platform == "TikTok") return source == null || string.IsNullOrWhiteSpace(source.Message)
                ? "Comment text and replies are unavailable through this connection." : source.Message;
            if (source == null) return "Comment access has not been checked yet.";
            if (!source.Complete || !source.ReceivedUtc.HasValue)
                return string.IsNullOrWhiteSpace(source.Message) ? "The comment read is incomplete." : source.Message;
            // Days 0 asks for all time, so any bounded window is partial. Otherwise there is two
            // minutes of slack: with 7 days, a window starting one minute after now minus 7 days
            // still counts as full.
            if (source.WindowStartUtc.HasValue &&
                (days == 0 || source.WindowStartUtc.Value > now.AddDays(-days).AddMinutes(2)))
                return "The last comment read covers only part of this date range.";
            return null;
        }
    }

    // Single testable policy: automation may only use a just-refreshed,
    // exact-current action. The caller still writes every state transition.
    public static class SupporterAutomation
    {
        public static bool Eligible(SupporterComment c, SupporterInbox inbox,
            Dictionary<string, string> accounts, string mode, DateTime now)
        {
            if (mode != "Draft" && mode != "Send") return false;
            string acct;
            // The account map must list this comment's exact account for its platform, and the row
            // must be neither sent nor sending.
            return c.Workspace == inbox.Workspace && !c.Missing && accounts.TryGetValue(c.Platform, out acct) &&
                acct == c.Account && !string.IsNullOrEmpty(acct) && string.IsNullOrEmpty(c.SentId) && string.IsNullOrEmpty(c.SendState) &&
                inbox.Sources.Any(s => s.Platform == c.Platform && s.Account == c.Account && s.Complete &&
                    s.ReceivedUtc.HasValue && s.ReceivedUtc.Value >= now.AddMinutes(-5)) &&
                (mode != "Send" || c.CanReply) &&
                (mode != "Draft" || string.IsNullOrEmpty(c.Draft));
        }
    }

    public static class SupporterReplyState
    {
        /// <summary>
        /// The caller's snapshot must still match the stored row in workspace, key, text and draft.
        /// The row must also not be missing, sent or sending, so a stale screen cannot act.
        /// </summary>
        public static void RequireEditable(SupporterComment current, SupporterComment expected, string workspace)
        {
            if (current == null || expected == null ||
                current.Workspace != workspace || expected.Workspace != workspace ||
                current.Key != expected.Key || current.Missing ||
                current.Text != expected.Text || current.Draft != expected.Draft ||
                !string.IsNullOrEmpty(current.SentId) || !string.IsNullOrEmpty(current.SendState))
                throw new InvalidOperationException("This reply changed. Refresh and review its current state before continuing.");
        }

        // The comment can be replied to, has a draft, and belongs to the connected account.
        static void RequireReplyAccess(SupporterComment current, string connectedAccount)
        {
            if (!current.CanReply || string.IsNullOrWhiteSpace(current.Draft) ||
                string.IsNullOrEmpty(connectedAccount) || current.Account != connectedAccount)
                throw new InvalidOperationException("Reply access or the connected account changed. Reconnect before sending.");
        }

        // Mark the reply as sending before the platform attempt, so an ambiguous
        // transport failure cannot later replay the text.
        public static void Begin(SupporterComment current, SupporterComment expected, string workspace, string connectedAccount)
        {
            // The snapshot check comes before the access check, so a changed row reports "changed"
            // rather than "reconnect".
            RequireEditable(current, expected, workspace);
            RequireReplyAccess(current, connectedAccount);
            current.SendState = "Sending";
        }

        // A connection can drop after Meta or Facebook commits a reply. Neither platform
        // exposes a user-bound idempotency key. Keep the exact text and force a comment-list
        // check instead of classifying the result as a safe delivery failure.
        public static void Unconfirmed(SupporterComment current)
        {
            // Moves the row to Unconfirmed only from Sending without a SentId. Any other state is
            // left untouched.
            if (string.IsNullOrEmpty(current.SentId) && current.SendState == "Sending") current.SendState = "Unconfirmed";
        }

        /// <summary>The outcome of a send that may or may not have reached the platform.</summary>
        public const string DeliveryUnknown = "The platform did not confirm delivery. Refresh comments before sending again.";

        /// <summary>
        /// Reply text as it may be posted: control characters other than line breaks and tabs
        /// removed, trimmed, and cut to the 2200 characters the platforms accept.
        /// </summary>
        public static string SanitizeDraft(string draft)
        {
            var text = new string((draft ?? "").Where(c => !char.IsControl(c) || c == '\n' || c == '\t').ToArray()).Trim();
            // The text is cut at 2200 and then end-trimmed, so a cut landing in spaces can leave
            // fewer than 2200 characters.
            return text.Length > 2200 ? text.Substring(0, 2200).TrimEnd() : text;
        }

        /// <summary>
        /// Two SecureFetch failure types get fixed wording. Any other error keeps its own message.
        /// </summary>
        public static string GenerationFailure(Exception error)
        {
            if (error is SecureFetch.Security) return "The AI address is not secure. Use HTTPS, or a model on this PC.";
            if (error is SecureFetch.LimitExceeded) return "The AI service's answer was too large to use as a reply.";
            return error.Message;
        }

        public static string SendFailure(Exception error)
        {
            return error.Message + " Nothing was sent.";
        }

        // A send may start only while the comment is still on the platform and nothing was sent
        // or is being checked for it.
        static void RequireUnsent(SupporterComment current)
        {
            // Unlike RequireEditable, this compares against no snapshot. It looks only at the
            // stored row's own state.
            if (current.Missing) throw new InvalidOperationException("This comment is no longer on the platform. Refresh comments.");
            if (!string.IsNullOrEmpty(current.SentId) || !string.IsNullOrEmpty(current.SendState))
                throw new InvalidOperationException("This reply was already sent or is being checked. Refresh before continuing.");
        }

        // The manual send: the row must still be current and replyable from the connected account.
        public static void Prepare(SupporterComment current, string connectedAccount)
        {
            // Marks Sending only after both checks pass. A refused send leaves the row unchanged.
            RequireUnsent(current);
            RequireReplyAccess(current, connectedAccount);
            current.SendState = "Sending";
        }

        public static void Confirm(SupporterComment current, string sentId)
        {
            // Records the row's current draft as the sent text.
            MarkSent(current, current.Draft, sentId);
        }

        // The automatic send: the exact text is kept with the row before the platform call.
        public static void MarkSending(SupporterComment current, string text, string route)
        {
            RequireUnsent(current);
            // The draft is overwritten with the exact text about to be posted, so an Unconfirmed
            // row shows what may have gone out.
            current.Draft = text;
            current.SendRoute = route;
            current.SendState = "Sending";
        }

        public static void MarkSent(SupporterComment current, string text, string sentId)
        {
            // An empty platform id throws before any field changes, leaving SendState as it was.
            if (string.IsNullOrEmpty(sentId)) throw new InvalidOperationException("The platform did not confirm the reply. Refresh comments before sending again.");
            current.SentId = sentId;
            current.SentText = text;
            // Sending clears the attention flag and any earlier delivery error. SentId then makes
            // Status read Sent.
            current.SendState = "Sent";
            current.NeedsAttention = false;
            current.DeliveryError = "";
        }
    }
}
