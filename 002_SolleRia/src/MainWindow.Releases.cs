/*
 * Runs locally stored Instagram jobs for every known workspace and turns their outcomes into log
 * entries and notices. RunAppJobsAsync hands each workspace to ProcessInstagramLocalJobsAsync,
 * which recovers interrupted jobs the first time a workspace is seen, checks the feed for
 * confirmed posts, and runs due jobs through the repository. Browser sharing goes through
 * ShareInstagramFromMM, which checks the connected account, gets a reviewed draft token if none
 * was given, checks the account again, marks the job and then asks the browser to share.
 * ShareInstagramFromMMAsync uses that same callback to share a single already-reviewed draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async Task<string> ProcessInstagramLocalJobsAsync(string workspace, BrowserWorkerClient browser, CancellationToken token)
        {
            var repository = InstagramJobs();
            int recovered = 0;
            // The lock makes the check and the add one step, so recovery runs once per workspace
            // for as long as instagramRecovered holds it, even if calls overlap.
            lock (instagramRecovered)
                if (!instagramRecovered.Contains(workspace))
                {
                    recovered = repository.RecoverInterrupted(workspace);
                    instagramRecovered.Add(workspace);
                }
            var before = repository.Read(workspace);
            // appWork covers statuses the app itself advances; without it and without jobs
            // awaiting a browser receipt there is nothing to run, and a notice is returned only if
            // recovery moved jobs.
            bool appWork = before.Any(j => j.Status == "AppScheduled" || j.Status == "Processing" || j.Status == "Ready");
            if (!appWork && !before.Any(InstagramLocalJobRepository.AwaitsBrowserReceipt))
                return recovered > 0 ? "Interrupted Instagram jobs need review. No upload was repeated." : null;
            // Saved workspace settings win over the bundled ones; if neither exists the whole
            // workspace run fails.
            var config = MetaConnectionSettings.LoadConfig(workspace) ?? ProductConnections.Bundled.Meta;
            if (config == null) throw new InvalidOperationException("Meta connection settings unavailable.");
            var client = new MetaConnectionClient(
                config: config, rootDirectory: Path.Combine(Store.DataDirectory, "meta-connections"),
                transport: new MetaBrokerHttpTransport(), isLoopback: url => false);
            // With no app work, only browser receipts are pending, so a feed check alone may
            // settle them before any job is run.
            if (!appWork && await ReconcileInstagramFeed(workspace, before, client, repository, token).ConfigureAwait(false))
                return "Instagram confirmed publication. The library and calendar are updated.";
            // Snapshot of ids and statuses, e.g. "a:Ready|b:Processing", compared after the run to
            // tell whether anything changed.
            string beforeKey = string.Join("|", before.Select(j => j.Id + ":" + j.Status));
            var after = await repository.RunDueAsync(workspace,
                    (id, ct) => client.GetInstagramPublishingGrantAsync(workspace, ct),
                    instagramId => new InstagramPublishingService(workspace, instagramId,
                        config.GraphVersion,
                        new MetaBrokerHttpTransport(), new InstagramBinaryTransport()),
                    utcClock: () => DateTime.UtcNow,
                    ct: token,
                    browserShare: (request, end, mark, ticket) => ShareInstagramFromMM(client, browser, request, end, mark, ticket, token))
                .ConfigureAwait(false);
            if (await ReconcileInstagramFeed(workspace, after, client, repository, token).ConfigureAwait(false))
                return "Instagram confirmed publication. The library and calendar are updated.";
            // Returning null suppresses the notice when the run changed no status and nothing was
            // recovered.
            if (recovered == 0 && beforeKey == string.Join("|", after.Select(j => j.Id + ":" + j.Status))) return null;
            return after.Any(j => j.Status == "NeedsAttention" || j.Status == "NeedsVerification")
                ? "Instagram posting needs attention. Open Instagram app jobs to review the saved result."
                : "Instagram app jobs updated. Open Instagram app jobs for the saved result.";
        }

        private async Task RunAppJobsAsync()
        {
            // Skips the run in demo mode, during startup, while closing, or once the Instagram
            // lifetime token is gone or cancelled.
            if (demo || startupPreparing || updatesWindowClosing || instagramLifetime == null || instagramLifetime.IsCancellationRequested) return;
            // Duplicate workspace ids collapse to one key; the first entry's name is kept, falling
            // back to the id when the name is null.
            var workspaces = state.Workspaces.Where(w => w != null && !string.IsNullOrWhiteSpace(w.Id))
                .GroupBy(w => w.Id).ToDictionary(g => g.Key, g => g.First().Name ?? g.Key);
            // The flag is raised before dispatch and the finally block lowers it only if the
            // dispatcher has no jobs still active.
            var browser = BrowserClient(); instagramRunnerActive = true;
            try
            {
                var results = await instagramDispatch.RunAsync(workspaces.Keys,
                    (ws, ct) => ProcessInstagramLocalJobsAsync(ws, browser, ct), instagramLifetime.Token).ConfigureAwait(true);
                // ConfigureAwait(true) resumes on the window's context; results are dropped if the
                // window began closing meanwhile.
                if (updatesWindowClosing || instagramLifetime.IsCancellationRequested) return;
                foreach (var result in results)
                {
                    // A success clears the remembered failure, so a later failure with the same
                    // text is shown again.
                    if (!result.Failed) instagramJobNotices.Remove(result.WorkspaceId);
                    if (string.IsNullOrWhiteSpace(result.Message)) continue;
                    string previous;
                    // A failure whose message matches the last remembered one for that workspace
                    // is not logged or shown a second time.
                    if (result.Failed && instagramJobNotices.TryGetValue(result.WorkspaceId, out previous) && previous == result.Message) continue;
                    if (result.Failed) instagramJobNotices[result.WorkspaceId] = result.Message;
                    var message = workspaces[result.WorkspaceId] + " · " + result.Message;
                    Store.Log(state, message, result.WorkspaceId); Notify(message);
                    // After success, cached link checks for the workspace are dropped and its
                    // saved schedule is refreshed.
                    if (!result.Failed) { linkChecks.Remove(result.WorkspaceId); RefreshSavedAppSchedule(result.WorkspaceId); }
                }
            }
            finally { instagramRunnerActive = instagramDispatch.HasActiveJobs; }
        }

        private static async Task<bool> ShareInstagramFromMM(MetaConnectionClient client, BrowserWorkerClient browser, InstagramJobRequest request, DateTime deadline, Action mark, string reviewedToken, CancellationToken ct)
        {
            var identity = client.GetIdentity(request.WorkspaceId);
            // The stored identity must match the job's Instagram id and carry a username, since
            // the browser share is addressed by that username.
            if (identity == null || identity.InstagramId != request.InstagramId || string.IsNullOrEmpty(identity.InstagramUsername))
                throw new InvalidOperationException("Reconnect the Instagram account for this workspace.");
            // With no reviewed token, the browser opens a draft whose caption must equal the job's
            // caption after turning CRLF into LF and trimming; a null caption counts as empty.
            if (reviewedToken == null)
            {
                var draft = await browser.InstagramShareAsync(request.WorkspaceId, identity.InstagramUsername, request.Source, request.Caption, ct).ConfigureAwait(false);
                if (Convert.ToString(draft["caption"]).Replace("\r\n", "\n").Trim() != (request.Caption ?? "").Replace("\r\n", "\n").Trim())
                    throw new InvalidOperationException("The open Instagram draft has different caption edits. Review its text in MM.");
                reviewedToken = Convert.ToString(draft["token"]);
            }
            ct.ThrowIfCancellationRequested();
            // The identity is read again after the awaits so an account switched in the meantime
            // stops the share.
            var rechecked = client.GetIdentity(request.WorkspaceId);
            if (rechecked == null || rechecked.InstagramId != identity.InstagramId || rechecked.InstagramUsername != identity.InstagramUsername)
                throw new InvalidOperationException("Instagram account changed before sharing.");
            // mark runs only after every check has passed, just before the final share request.
            mark();
            // Succeeds only when the reply's "shared" value equals boolean true.
            return object.Equals((await browser.InstagramShareAsync(request.WorkspaceId, identity.InstagramUsername, request.Source, request.Caption, ct, reviewedToken, deadline).ConfigureAwait(false))["shared"], true);
        }

        private async Task<InstagramLocalJob> ShareInstagramFromMMAsync(string workspace, InstagramLocalJob job, MetaConnectionClient client, MetaReadIdentity identity, BrowserWorkerClient browser, string caption, string review, MetaBrokerConfig config, CancellationToken ct)
        {
            // The grant is fetched before the service is built; the repository then shares the
            // draft using the given reviewed token.
            var grant = await client.GetInstagramPublishingGrantAsync(workspace, ct);
            var service = new InstagramPublishingService(
                workspace, identity.InstagramId, config.GraphVersion,
                new MetaBrokerHttpTransport(), new InstagramBinaryTransport());
            return await InstagramJobs().ShareReviewedDraftAsync(
                workspace: workspace, jobId: job.Id, caption: caption,
                reviewedToken: review, grant: grant, service: service,
                share: (request, deadline, mark, ticket) => ShareInstagramFromMM(client, browser, request, deadline, mark, ticket, ct),
                ct: ct);
        }
    }
}
