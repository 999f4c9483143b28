/*
 * Sorts failures during automatic reviews into those that should stop the remaining reviews and
 * those that should not, and copies verified local title proposals onto videos in app state. The
 * failure policy decides first by exception type and otherwise by matching phrases in the error
 * message. The merge changes a video only while it still matches the state the proposal was made
 * from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolleRia {
    public sealed class ReviewAccessException : InvalidOperationException {
        public string ReasonCode { get; private set; }
        /// <summary>
        /// Status 401 maps to ProviderAuthentication, and any other status, such as 403 or 500,
        /// maps to ProviderPermission.
        /// </summary>
        public ReviewAccessException(int status) : base(Explanation(status == 401 ? "ProviderAuthentication" : "ProviderPermission")) {
            ReasonCode = status == 401 ? "ProviderAuthentication" : "ProviderPermission";
        }
        public static string Explanation(string code) {
            if (code == "ProviderAuthentication") return "The AI service rejected the credentials for this workspace (401). Check the saved API key in AI connection.";
            if (code == "ProviderPermission") return "The AI service denied access (403). Check the project's permissions and access to the selected model in AI connection.";
            // Any other code, including null, gets this generic message.
            return "The earlier draft did not finish. Check your AI connection before trying again.";
        }
    }

    public sealed class AutomaticReviewSourceException : InvalidOperationException {
        public string Code { get; private set; }
        public AutomaticReviewSourceException(string code, Exception inner) : base(inner.Message, inner) { Code = code; }
    }

    public static class AutomaticReviewFailurePolicy {
        public static bool StopRemaining(Exception error) {
            if (error is ReviewAccessException) return true;
            // Source errors are checked before the message, so their wrapped inner message never
            // triggers a stop.
            if (error is AutomaticReviewSourceException) return false;
            // A null error or message becomes an empty string, which contains no phrase, so the
            // result is false; lowercasing makes the match ignore case.
            var text = ((error == null ? "" : error.Message) ?? "").ToLowerInvariant();
            return new[] {
                "chatgpt desktop tools",
                "chatgpt could not finish",
                "chatgpt took too long",
                "no ai key",
                "provider could not be reached",
                "timed out",
                "access was refused",
                "credits",
                "rate limit",
                "review was limited",
                "visual review returned http",
                "configured model",
                "configured local model",
                "model capability response",
                "locally hosted vision model",
                "local ollama server",
                "openai or a local vision"
            }.Any(text.Contains);
        }
    }

    public static class VerifiedTitleUiMerge {
        public static int Apply(AppState state, string workspace, string channel, IEnumerable<LocalTitleProposal> verified) {
            int updated = 0;
            // A null sequence is treated as empty, so the count is 0.
            foreach (var proposal in verified ?? new LocalTitleProposal[0]) {
                if (proposal.WorkspaceId != workspace || proposal.ChannelId != channel) continue;
                var video = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspace && v.Id == proposal.VideoId);
                // Skips the proposal if the video's hash or title changed since it was made, so a
                // title "A" later renamed to "B" is not overwritten.
                if (video == null || video.NeedsReview || video.Hash != proposal.SourceHash || video.Title != proposal.OriginalTitle || !LocalTitleReconciliation.NeedsTitle(video) || string.IsNullOrWhiteSpace(proposal.Title)) continue;
                video.Title = proposal.Title;
                updated++;
            }
            return updated;
        }
    }
}
