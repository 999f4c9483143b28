/*
 * Runs one worker call per distinct, non-blank workspace id at the same time and gathers one
 * result for each call it starts. A set of in-flight workspace ids, guarded by a single lock, is
 * shared by every RunAsync call on the instance. A workspace already in that set is skipped, so it
 * never runs twice at once. Each task removes its own id in its finally block, so completion,
 * cancellation or a thrown error all free the workspace. IsRunning and HasActiveJobs read the same
 * set under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    // Queues due-job checks without allowing a creator to race itself.
    public sealed class AppJobDispatchResult
    {
        public string WorkspaceId;
        public string Message;
        /// <summary>
        /// Only the general catch sets this; a cancelled call returns Failed false with a null
        /// Message.
        /// </summary>
        public bool Failed;
    }

    public sealed class AppJobDispatcher
    {
        private readonly object gate = new object();
        private readonly HashSet<string> active = new HashSet<string>(StringComparer.Ordinal);
        public bool HasActiveJobs { get { lock (gate) return active.Count != 0; } }

        public bool IsRunning(string workspace)
        {
            lock (gate) return active.Contains(workspace);
        }

        public async Task<List<AppJobDispatchResult>> RunAsync(
            IEnumerable<string> workspaces,
            Func<string, CancellationToken, Task<string>> worker,
            CancellationToken ct)
        {
            if (workspaces == null || worker == null) throw new ArgumentNullException();
            var tasks = new List<Task<AppJobDispatchResult>>();
            // Ordinal comparison keeps "A" and "a" as separate workspaces, and a null or
            // whitespace id is dropped before any lookup.
            foreach (var ws in workspaces.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct(StringComparer.Ordinal))
            {
                // Workspaces after this point are never started and get no entry in the result,
                // while tasks already started still run to completion.
                if (ct.IsCancellationRequested) break;
                // Add returns false when any RunAsync already holds this id, so a skipped
                // workspace adds no result and the list can be shorter than the input.
                lock (gate) { if (!active.Add(ws)) continue; }
                var owner = ws;
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // If cancellation arrives before the task runs, the worker is never called
                        // and the filtered catch returns an empty result.
                        ct.ThrowIfCancellationRequested();
                        var result = new AppJobDispatchResult { WorkspaceId = owner };
                        result.Message = await worker(owner, ct).ConfigureAwait(false);
                        return result;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new AppJobDispatchResult { WorkspaceId = owner }; }
                    catch (Exception)
                    {
                        // A dispatcher failure must never suggest a retry for a
                        // transfer whose creator-side result might be unknown.
                        return new AppJobDispatchResult { WorkspaceId = owner, Failed = true, Message = "App scheduler could not check this creator. Review the saved jobs and account connection; no automatic retry of an uncertain upload." };
                    }
                    finally { lock (gate) active.Remove(owner); }
                }));
            }
            // Results follow task start order, and an empty task list yields an empty list.
            return (await Task.WhenAll(tasks).ConfigureAwait(false)).ToList();
        }
    }
}
