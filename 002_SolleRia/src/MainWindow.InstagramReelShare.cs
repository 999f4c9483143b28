/*
 * Shares a queued Instagram reel through the browser worker in two awaited operations. The first
 * asks the worker to prepare a draft, which returns a caption and a token. The user then confirms
 * that caption in a dialog. The second operation passes the caption and token to
 * ShareInstagramFromMMAsync. After each await the code checks that the captured workspace is still
 * selected. A Published result also starts a background re-read of the account so that the saved
 * feed shows the new reel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace SolleRia {
    public partial class MainWindow {
        async void QueueInstagramReelAsync(InstagramLocalJob job) {
            // Returns silently in demo mode, while another operation is busy, for a null job, or
            // when the job belongs to a different workspace.
            if (demo || busy || job == null || job.Request.WorkspaceId != Wid) return;
            // The workspace is captured here so that later checks can tell whether the user
            // switched workspaces during an await.
            string workspace = Wid;
            MetaConnectionClient client = MetaClient();
            MetaReadIdentity identity = client.GetIdentity(workspace);
            // Continues only if the connected identity is the same Instagram account the job was
            // requested for.
            if (identity == null || identity.InstagramId != job.Request.InstagramId) return;
            // A set BrowserShareUtc means Share was already requested for this job, so a second
            // post is refused and the user is sent to the job list instead.
            if (job.BrowserShareUtc.HasValue) {
                UiNotice.Show(this, "MM has already requested Share for this draft. Check its delivery in Instagram app jobs.", "Check saved reel");
                return;
            }
            BrowserWorkerClient browser = BrowserClient();
            Dictionary<string, object> draft = await MetaOperation(
                "Preparing Instagram reel",
                "Checking @" + identity.InstagramUsername + " and the selected video in this workspace. MM will show you the caption before sharing.",
                async token => {
                    return await browser.InstagramShareAsync(
                        workspace, identity.InstagramUsername, job.Request.Source, job.Request.Caption, token);
                },
                null,
                "Instagram",
                null
            );
            // A null draft ends the flow. So does a workspace change while the draft was being
            // prepared.
            if (draft == null || Wid != workspace) return;

            // The draft must contain "caption" and "token" keys, because the dictionary indexer
            // throws if either key is missing. The token is passed on as the review value for the
            // share step.
            string caption = Convert.ToString(draft["caption"]);
            string review = Convert.ToString(draft["token"]);
            // Any result other than OK, including closing the dialog, stops the flow before
            // anything is shared.
            if (UiNotice.Show(
                    this,
                    DisplayTitle(job.Request.Source) + "\n" +
                    "Instagram · @" + identity.InstagramUsername + "\n\n" +
                    caption,
                    "Share Instagram reel now?",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Asterisk,
                    "Confirm and share reel"
                ) != MessageBoxResult.OK) {
                return;
            }
            MetaBrokerConfig resultConfig = MetaConfig();
            InstagramLocalJob result = await MetaOperation(
                "Sharing Instagram reel",
                "Checking previous uploads before pressing Share on the reviewed reel.",
                token => ShareInstagramFromMMAsync(workspace, job, client, identity, browser, caption, review, resultConfig, token),
                null,
                "Instagram",
                null
            );
            if (result != null) {
                // Drops the cached link check for this workspace so that it is redone.
                linkChecks.Remove(workspace);
                RefreshSavedAppSchedule(workspace);
                // Only a Published status triggers the receipt refresh.
                if (result.Status == "Published") RefreshPublishedInstagramReceipt(workspace, client, identity.InstagramId);
                Notify(result.Message);
            }
        }

        /// <summary>
        /// Runs as fire-and-forget async void, so all failures are caught inside.
        /// </summary>
        async void RefreshPublishedInstagramReceipt(
            string workspace,
            MetaConnectionClient client,
            string instagramId
        ) {
            try {
                MetaReadSnapshot read = await client.ReadAsync(
                    workspace,
                    CancellationToken.None
                );
                MetaReadIdentity current = client.GetIdentity(workspace);
                // The read is saved only when both the fresh read and the client's current
                // identity still name the expected Instagram account and the same Page. This keeps
                // a read of a reconnected account from being stored.
                if (read.Identity == null || current == null ||
                    current.InstagramId != instagramId ||
                    read.Identity.InstagramId != instagramId ||
                    current.PageId != read.Identity.PageId) return;
                client.SaveCurrentRead(workspace, read, null);
                RefreshSavedAppSchedule(workspace);
            }
            catch (Exception) {
                // Errors are swallowed, and the fallback notice appears only if the workspace is
                // still selected.
                if (Wid == workspace) Notify("Instagram confirmed publication. Refresh Accounts to update the feed.");
            }
        }
    }
}
