using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// Checks the scheduled posts the app has observed for a provider before its Studio queue is
    /// handed to the creator.
    /// </summary>
    internal static class ProviderReadinessRunner
    {
        /// <summary>
        /// Collects the scheduled TikTok items of the batches on a pool thread, within
        /// milliseconds. An item is ready when its display time was verified. report gets the
        /// ready items, whether every scheduled item was ready, a code and a message; a check that
        /// outlasts its bound reports "bounded" with nothing ready.
        /// </summary>
        internal static async Task<List<NativeScheduledItem>> CompleteTikTokItemsBounded(IEnumerable<NativeScheduleBatch> batches,
            Action<List<NativeScheduledItem>, bool, string, string> report, CancellationToken token, int milliseconds)
        {
            var check = Task.Run(() => batches.Where(b => b.Platform == "TikTok").SelectMany(b => b.Items ?? new List<NativeScheduledItem>())
                .Where(item => item.Status == "Scheduled").ToList(), token);
            if (await Task.WhenAny(check, Task.Delay(milliseconds, token)) != check)
            {
                token.ThrowIfCancellationRequested();
                report(new List<NativeScheduledItem>(), false, "bounded", "TikTok Studio is still reading its scheduled posts.");
                return new List<NativeScheduledItem>();
            }
            var scheduled = await check;
            var ready = scheduled.Where(item => item.DisplayTimeVerified && item.ScheduledUtc.HasValue).ToList();
            bool complete = ready.Count == scheduled.Count;
            report(ready, complete, complete ? null : "unverified",
                complete ? null : "Unchecked times: " + (scheduled.Count - ready.Count) + " of " + scheduled.Count + " scheduled items.");
            return ready;
        }

        /// <summary>
        /// Waits for the task at most timeout; after that a TimeoutException with message is
        /// thrown and the task is left to finish on its own.
        /// </summary>
        internal static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout, string message)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task) throw new TimeoutException(message);
            return await task;
        }
    }
}
