/*
 * Runs named asynchronous reads in parallel and returns the sorted names of those that failed. It
 * can then mark coverage incomplete and facts unverified for the platforms behind those names,
 * with a Meta failure expanded to both Facebook and Instagram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public static class ConnectedScheduleRefresh
    {
        public static async Task<List<string>> Run(IDictionary<string, Func<CancellationToken, Task>> reads,
            CancellationToken token, IProgress<int> progress = null)
        {
            token.ThrowIfCancellationRequested();
            int done = 0;
            // Every read starts at once, and each returns null on success or its key on failure,
            // so one failing read never stops the others.
            var outcomes = await Task.WhenAll(reads.Select(async pair =>
            {
                string failed = null;
                try { await pair.Value(token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception) { failed = pair.Key; }
                token.ThrowIfCancellationRequested();
                int current = Interlocked.Increment(ref done);
                // Dividing by Count + 1 keeps reads alone below 100: with four reads the reports
                // are 20, 40, 60 and 80.
                if (progress != null) progress.Report(current * 100 / (reads.Count + 1));
                return failed;
            })).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return outcomes.Where(p => p != null).OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        public static void InvalidateFailedCoverage(IEnumerable<string> failures, IEnumerable<ConformanceCoverage> coverage,
            IEnumerable<UnifiedCorrectionFact> facts)
        {
            var platforms = new HashSet<string>(failures.SelectMany(p => p == "Meta" ? new[] { "Facebook", "Instagram" } : new[] { p }), StringComparer.Ordinal);
            foreach (ConformanceCoverage c in coverage.Where(c => platforms.Contains(c.Platform))) c.Complete = false;
            foreach (UnifiedCorrectionFact f in facts.Where(f => platforms.Contains(f.Platform))) { f.ApiVerified = false; f.MetadataVerified = false; }
        }
    }
}
