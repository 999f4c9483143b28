namespace SolleRia
{
    /// <summary>
    /// What one run of the media worker reported for a post: whether the send was accepted, the
    /// failures the retry loop tells apart, the retained platform copy, and the entity check of a
    /// verified native schedule. The last one is kept on AppState.Worker.
    /// </summary>
    public class WorkerResult
    {
        public bool Ok { get; set; }
        // A failure the worker recognised and typed; with Ok it marks a handoff.
        public bool KnownTypedFailure { get; set; }
        // The platform could not finish the upload; a fresh platform copy is tried.
        public bool ProtocolFailure { get; set; }
        // A verified WebView update is pending and the app must restart first.
        public bool RequiresRestart { get; set; }
        public string WorkerMessage { get; set; }
        public string VerificationMessage { get; set; }
        public string RetainedCopyPath { get; set; }
        public string RetainedCopySha256 { get; set; }
        public bool EntityOk { get; set; }
        public int EntityChecked { get; set; }
        public string EntitySummary { get; set; }
    }
}
