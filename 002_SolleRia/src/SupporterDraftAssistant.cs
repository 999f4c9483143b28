using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// Drafts public replies to supporters' comments with the workspace's own AI service. A draft
    /// is only ever a proposal: sending stays a separate, reviewed step.
    /// </summary>
    public static class SupporterDraftAssistant
    {
        /// <summary>Stored with each draft, so drafts from an older prompt can be told apart.</summary>
        public const int Version = 1;

        /// <summary>
        /// Takes the connection for one comment of this workspace. A comment of another workspace
        /// is refused with UnauthorizedAccessException, an OpenAI connection without a saved key
        /// too.
        /// </summary>
        public static ConnectionSnapshot Snapshot(SupporterComment comment, Settings settings, string workspace)
        {
            if (comment == null || string.IsNullOrEmpty(workspace) || comment.Workspace != workspace)
                throw new UnauthorizedAccessException("This comment belongs to another creator.");
            if (settings == null || string.IsNullOrWhiteSpace(settings.Provider) || settings.Provider == "None")
                throw new NotSupportedException("Connect an AI provider in AI & voice settings to draft replies.");
            var connection = ConnectionSnapshot.For(settings, workspace);
            if (connection.Provider == "OpenAI" && string.IsNullOrWhiteSpace(connection.Key))
                throw new UnauthorizedAccessException("No AI key is saved for this workspace. Add it in AI connection.");
            return connection;
        }

        /// <summary>The request for one reply: the creator's voice, the video and the comment.</summary>
        public static string Prompt(Settings settings, SupporterComment comment)
        {
            return "Write one public reply from the creator to a supporter's comment on " + comment.Platform + ".\n" +
                "Creator voice: " + (settings.BrandVoice ?? "") + "\n" +
                "Video: " + (comment.PostTitle ?? "") + "\n" +
                "Comment by " + (comment.Author ?? "a supporter") + ": " + (comment.Text ?? "") + "\n" +
                "Reply in the comment's language, in at most 2200 characters, without links, and claim nothing the video or comment does not show. Answer with the reply text only.";
        }

        /// <summary>
        /// The provider's reply, cleaned for posting. An empty answer is an error, never an empty
        /// draft.
        /// </summary>
        public static async Task<string> GenerateAsync(string prompt, ConnectionSnapshot authorization)
        {
            string text = await Integrations.CompleteAsync(authorization, "You answer supporters warmly and briefly in the creator's own voice.", prompt, null, false, CancellationToken.None).ConfigureAwait(false);
            string draft = SupporterReplyState.SanitizeDraft(text);
            if (string.IsNullOrWhiteSpace(draft)) throw new InvalidOperationException("The AI provider returned an empty reply. Draft it again or write it yourself.");
            return draft;
        }
    }
}
