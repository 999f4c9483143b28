/*
 * Drives one Facebook Reel publishing operation through its journaled states, from Prepared to
 * Created to Uploaded and then to the scheduled or published result. Each call reloads the job
 * after every step, so a single call can run several steps in order or resume from wherever an
 * earlier call stopped. Each step claims an attempt in the journal before calling the service and
 * records the outcome afterwards. An upload session opened in the same call is reused; otherwise
 * it is restored from the job.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public sealed class MetaPublishingCoordinator
    {
        private readonly MetaPublishingJournal journal;
        private readonly MetaReelPublishingService service;

        public MetaPublishingCoordinator(MetaPublishingJournal store, MetaReelPublishingService adapter)
        {
            if (store == null || adapter == null) throw new ArgumentNullException();
            journal = store;
            service = adapter;
        }

        public Task<MetaPublishingJob> AdvanceAsync(
            string workspace,
            string page,
            string operation,
            MetaPageGrant grant,
            CancellationToken cancel)
        {
            // UploadOnlyAsync shares this path but stops once the job reaches Uploaded.
            return AdvanceCoreAsync(workspace, page, operation, grant, cancel, false);
        }

        public Task<MetaPublishingJob> UploadOnlyAsync(
            string workspace,
            string page,
            string operation,
            MetaPageGrant grant,
            CancellationToken cancel)
        {
            return AdvanceCoreAsync(workspace, page, operation, grant, cancel, true);
        }

        private async Task<MetaPublishingJob> AdvanceCoreAsync(
            string workspace,
            string page,
            string operation,
            MetaPageGrant grant,
            CancellationToken cancel,
            bool stopAfterUpload)
        {
            MetaPublishingJob job = journal.Load(workspace, page, operation);
            // These guards run before any license call, so a missing job, wrong Page or uncertain
            // earlier attempt posts nothing.
            if (job == null) throw new InvalidOperationException("Publishing operation not found.");
            if (grant == null || grant.PageId != page) throw new InvalidOperationException("Select the originally approved Page.");
            if (job.State == "Needs reconciliation")
                throw new InvalidOperationException("An earlier attempt has an uncertain outcome. Reconcile its saved video ID before retrying.");
            // Already-verified jobs are returned unchanged, without posting a reservation.
            if (job.State == "Verified scheduled" || job.State == "Verified published") return job;

            MetaReelUploadSession session = null;
            cancel.ThrowIfCancellationRequested();
            // The reservation is posted on every call that gets past the guards, even if no step
            // then runs, as with an Uploaded job and stopAfterUpload.
            DesktopLicense.Post(workspace, "Facebook", page, operation, "reserve");
            if (job.State == "Prepared")
            {
                cancel.ThrowIfCancellationRequested();
                MetaPublishingAttempt current = journal.Claim(workspace, page, operation, "Create");
                session = await service.BeginFacebookAsync(grant, cancel).ConfigureAwait(false);
                journal.RecordCreated(current, session);
                // The reload lets the next state check see what RecordCreated wrote, so Created is
                // handled in this same call.
                job = journal.Load(workspace, page, operation);
            }
            if (job.State == "Created")
            {
                // The session is null when this call began at Created, so it is rebuilt from the
                // job's saved data.
                if (session == null) session = service.RestoreConfirmedSession(job);
                cancel.ThrowIfCancellationRequested();
                MetaPublishingAttempt current = journal.Claim(workspace, page, operation, "Transfer");
                // The source is rebuilt from the journaled path, hash and length, with the
                // operation ID as its Id.
                Video input = new Video
                {
                    Id = job.OperationId,
                    WorkspaceId = job.WorkspaceId,
                    Path = job.SourcePath,
                    Hash = job.SourceHash,
                    Length = job.SourceLength
                };
                await service.UploadFacebookAsync(session, grant, input, cancel).ConfigureAwait(false);
                journal.RecordUploaded(current, session);
                job = journal.Load(workspace, page, operation);
            }
            if (job.State == "Uploaded" && !stopAfterUpload)
            {
                if (session == null) session = service.RestoreConfirmedSession(job);
                cancel.ThrowIfCancellationRequested();
                MetaPublishingAttempt current = journal.Claim(workspace, page, operation, "Finish");
                MetaReelPublicationObservation observation = await service.ScheduleFacebookAsync(
                    session,
                    grant,
                    job.Caption,
                    job.Title,
                    job.AiGenerated,
                    job.TargetUtc,
                    cancel,
                    job.PublishNow).ConfigureAwait(false);
                // The commit is posted only after scheduling returns and before the journal
                // records it; if ScheduleFacebookAsync throws, no commit is sent.
                DesktopLicense.Post(workspace, "Facebook", page, operation, "commit");
                journal.RecordScheduled(current, observation);
                job = journal.Load(workspace, page, operation);
            }
            // The returned job reflects the journal's last saved state, which may still be Created
            // or Uploaded.
            return job;
        }
    }
}
