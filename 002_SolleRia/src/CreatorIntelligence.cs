using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SolleRia {
    /// <summary>
    /// The contract of a caption draft requested from the desktop ChatGPT action: the schema the
    /// request names, the workspace check of a queued action and the reading of its answer.
    /// </summary>
    internal static class CreatorIntelligence {
        internal const string DesktopDraftRequestSchema = "desktop-draft-request/1";

        // A queued action belongs to the workspace only when both ids are present and equal.
        internal static bool WorkspaceMatchesAction(string actionWorkspace, string workspace) {
            return !string.IsNullOrWhiteSpace(actionWorkspace) && !string.IsNullOrWhiteSpace(workspace) && string.Equals(actionWorkspace, workspace, StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns the returned metadata record into a draft bound to this video's file. A record
        /// without a title and without a description is no draft, and gives null.
        /// </summary>
        internal static VideoReviewMetadata MetadataFromRecord(Video video, Dictionary<string, object> record) {
            if (video == null || record == null) return null;
            string title = Text(record, "title"), description = Text(record, "description");
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(description)) return null;
            return new VideoReviewMetadata {
                WorkspaceId = video.WorkspaceId, VideoId = video.Id, SourceHash = video.Hash,
                Title = title, Description = description,
                Hashtags = List(record, "hashtags"), SeoTags = List(record, "seoTags"),
                VisualSummary = Text(record, "visualSummary"), Limitations = List(record, "limitations"),
                Provider = Text(record, "provider"), Model = Text(record, "model"),
                AiGeneratedDisclosure = record.ContainsKey("aiGeneratedDisclosure") && record["aiGeneratedDisclosure"] is bool && (bool)record["aiGeneratedDisclosure"],
                ReviewedUtc = DateTime.UtcNow
            };
        }

        static string Text(Dictionary<string, object> record, string key) {
            object value; return record.TryGetValue(key, out value) ? (value as string ?? "").Trim() : "";
        }

        static List<string> List(Dictionary<string, object> record, string key) {
            object value;
            if (!record.TryGetValue(key, out value) || !(value is IEnumerable) || value is string) return new List<string>();
            return ((IEnumerable)value).OfType<string>().Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }
    }
}
