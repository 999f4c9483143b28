/*
 * Finishes an Instagram reel whose upload was already saved, and is started from a separate
 * window. The holder class keeps the identity, workspace, window, owner and job together.
 * FinishAsync closes the window and runs one owner operation. That operation fetches a publishing
 * grant and builds an InstagramPublishingService for the job's account and configured Graph
 * version. It then asks the job store to finish the saved upload by its container id. Afterwards
 * it refreshes the schedule and, on Published, the account receipt, then reports the outcome.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SolleRia {
    public partial class MainWindow {
        sealed class SavedReelFinish {
            public MetaReadIdentity identity;
            public string workspace;
            public Window window;
            public MainWindow owner;
            public InstagramLocalJob job;

            public async Task FinishAsync() {
                // Does nothing if the workspace changed or another operation is running. In that
                // case the window is left open.
                if (owner.Wid != workspace || owner.busy) return;
                window.Close();
                MetaConnectionClient client = owner.MetaClient();
                MetaBrokerConfig config = owner.MetaConfig();
                InstagramLocalJob finished = await owner.MetaOperation(
                    "Finish Instagram reel",
                    "Checking the saved upload on @" + identity.InstagramUsername + " before publication.",
                    async token => {
                        // The grant is fetched inside the operation so that it shares the
                        // operation's cancellation token.
                        InstagramPublishingGrant grant = await client
                            .GetInstagramPublishingGrantAsync(workspace, token);
                        var service = new InstagramPublishingService(
                            workspace,
                            job.Request.InstagramId,
                            config.GraphVersion,
                            new MetaBrokerHttpTransport(),
                            new InstagramBinaryTransport(),
                            null
                        );
                        return await owner.InstagramJobs().FinishSavedUploadAsync(
                            workspace,
                            job.Id,
                            job.ContainerId,
                            grant,
                            service,
                            true,
                            token
                        );
                    },
                    null,
                    "Instagram",
                    null
                );
                // Stops if the workspace changed during the await or no job came back.
                if (owner.Wid != workspace || finished == null) return;
                owner.RefreshSavedAppSchedule(workspace);
                if (finished.Status == "Published") owner.RefreshPublishedInstagramReceipt(workspace, client, job.Request.InstagramId);
                // Any status other than Published is titled as needing verification.
                UiNotice.Show(
                    owner,
                    finished.Message,
                    finished.Status == "Published"
                        ? "Instagram reel published"
                        : "Instagram delivery needs verification"
                );
            }
        }
    }
}
