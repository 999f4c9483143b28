using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs one Meta step under the account progress window. Failures are shown there and give
        /// default (null for references), as do cancellation and a step already running.
        /// </summary>
        internal async Task<T> MetaOperation<T>(string title, string description, Func<CancellationToken, Task<T>> operation,
            Action<TextBlock> reportTo = null, string platformName = null, Action<Action<int>> bindPercent = null)
        {
            Tuple<T> result = await AccountActionAsync(title, description, async token => Tuple.Create(await operation(token)), reportTo, platformName, bindPercent);
            return result == null ? default(T) : result.Item1;
        }
        internal Task MetaOperation(string title, string description, Func<CancellationToken, Task> operation,
            Action<TextBlock> reportTo = null, string platformName = null, Action<Action<int>> bindPercent = null)
        {
            return MetaOperation<object>(title, description, async token => { await operation(token); return null; }, reportTo, platformName, bindPercent);
        }

        /// <summary>The Instagram local jobs of every workspace, kept under the data folder.</summary>
        internal InstagramLocalJobRepository InstagramJobs() { return instagramJobs ?? (instagramJobs = new InstagramLocalJobRepository(Path.Combine(Store.DataDirectory, "instagram-local-jobs"))); }
        InstagramLocalJobRepository instagramJobs;
        /// <summary>The journal of Facebook Reel publishing operations.</summary>
        internal MetaPublishingJournal FacebookJournal() { return new MetaPublishingJournal(Path.Combine(Store.DataDirectory, "facebook-publishing")); }
    }
}
