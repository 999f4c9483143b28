using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// "Draft missing" on the supporter view: drafts replies for up to ten unsent comments that
    /// have none, with the workspace's own AI service. Nothing is sent.
    /// </summary>
    internal static class SupporterRunner
    {
        internal const int Limit = 10;

        /// <summary>
        /// Returns the number of drafts saved. error is set, and nothing is drafted, when the
        /// workspace has no AI service to draft with; a failing draft stops the run and is
        /// recorded on its comment.
        /// </summary>
        internal static Task<int> DraftMissingAsync(string workspace, Settings settings, CancellationToken token, out string error)
        {
            error = null;
            if (settings == null || string.IsNullOrWhiteSpace(settings.Provider) || settings.Provider == "None")
            {
                error = "Connect an AI provider in AI & voice settings to draft replies.";
                return Task.FromResult(0);
            }
            return DraftAsync(workspace, settings, token);
        }

        static async Task<int> DraftAsync(string workspace, Settings settings, CancellationToken token)
        {
            var rows = SupporterStore.Load(workspace).Comments
                .Where(c => c.Platform != "TikTok" && !c.Missing && c.CanReply && string.IsNullOrEmpty(c.SentId) && string.IsNullOrEmpty(c.SendState) && string.IsNullOrWhiteSpace(c.Draft))
                .OrderBy(c => c.CreatedUtc).Take(Limit).ToList();
            int drafted = 0;
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                string expectedEdit = row.Edited, draft;
                try { draft = await Integrations.DraftSupporterReply(settings, workspace, row).ConfigureAwait(false); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    SupporterStore.Edit(workspace, row.Key, c => { c.NeedsAttention = true; c.DeliveryError = SupporterReplyState.GenerationFailure(ex); });
                    throw;
                }
                token.ThrowIfCancellationRequested();
                bool saved = false;
                // Saved only while the comment is as it was when drafting began and still unsent.
                SupporterStore.Edit(workspace, row.Key, c => { if (c.Edited == expectedEdit && string.IsNullOrEmpty(c.SentId) && string.IsNullOrWhiteSpace(c.Draft)) { c.Draft = draft; c.DraftVersion = SupporterDraftAssistant.Version; c.DraftProvider = settings.Provider; c.DraftModel = Integrations.AIModelFor(settings); saved = true; } });
                if (saved) drafted++;
            }
            return drafted;
        }
    }
}
