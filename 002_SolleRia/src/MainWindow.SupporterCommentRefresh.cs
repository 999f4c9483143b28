/*
 * Refreshes the supporter comment inbox for the current workspace by reading every connected
 * account in parallel, merging each result into SupporterStore as it arrives, and redrawing the
 * views whenever the merged inbox changes. ReadSupporterSource picks a reader per platform and
 * turns ordinary failures into a failed SupporterSource, so one account cannot abort the others,
 * while cancellation still escapes. RefreshSupporters blocks overlapping runs with the
 * supporterRefreshing and supporterWorking flags and a generation counter, so only the newest run
 * for the still-selected workspace clears flags, sets the notice and redraws.
 * ConnectYouTubeCommentsAndAnalytics completes a YouTube sign-in and then runs that refresh or a
 * plain render.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.Compilation;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using QRCoder;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Routes by platform: TikTok goes to RefreshTikTokSupporters, the only reader that
        /// receives manual; YouTube goes to AccountConnections; every other platform name goes to
        /// the Meta client.
        /// </summary>
        private async Task<SupporterSource> ReadSupporterSource(
            string workspace,
            string platform,
            string account,
            MetaConnectionClient meta,
            bool manual,
            DateTime? since,
            CancellationToken token)
        {
            // An unconnected account produces a source with an empty Account and a message instead
            // of a read.
            if (string.IsNullOrEmpty(account))
                return new SupporterSource { Platform = platform, Account = "", Message = "Account not connected" };
            try
            {
                if (platform == "TikTok")
                    return await RefreshTikTokSupporters(workspace, account, manual, token);
                if (platform == "YouTube")
                    return await AccountConnections.ReadCommentsAsync(workspace, token, since);
                // Reached for Instagram or Facebook; a null meta throws here and is caught below,
                // so it becomes a failed source rather than stopping the whole refresh.
                if (meta == null)
                    throw new InvalidOperationException("Meta connection unavailable. Check connected accounts.");
                return await meta.ReadCommentsAsync(workspace, platform, token, since);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the general catch so the caller's loop can stop
                // all reads instead of recording a failed account.
                throw;
            }
            catch (Exception ex)
            {
                return new SupporterSource { Platform = platform, Account = account, RefreshFailed = true, Message = ex.Message };
            }
        }

        /// <summary>
        /// selectedRange reads the user-chosen supporterDays window and skips drafting; an
        /// automatic refresh reads the last seven days and may draft.
        /// </summary>
        private async Task RefreshSupporters(bool selectedRange = false)
        {
            EnsureSupporterTimer();

            // Rapid scrolling must not create overlapping background refreshes.
            if (supporterRefreshing || supporterWorking)
            {
                // A range request that arrives while a refresh is running is remembered and
                // replayed when that refresh ends.
                if (selectedRange) supporterRangePending = true;
                return;
            }

            selectedRange = selectedRange || supporterRangePending;
            supporterRangePending = false;
            // For example, supporterDays of 30 reads comments since 30 days ago; a value of 0
            // gives a null since, meaning no lower limit.
            int days = selectedRange ? supporterDays : 7;
            DateTime? since = days == 0
                ? (DateTime?)null
                : DateTime.UtcNow.AddDays(-days);
            string workspace = Wid;
            string notice = null;
            string finalNotice = "Comments refreshed.";
            // Each run takes a new generation number; later checks compare it with the field so an
            // older, overlapping run stops touching shared state.
            int generation = ++supporterRefreshGeneration;
            var accounts = SupporterAccounts();
            MetaConnectionClient meta = null;
            try
            {
                // The Meta client is only created when Instagram or Facebook is connected; any
                // failure leaves meta null and those accounts report it as a failed read.
                if (!string.IsNullOrEmpty(accounts["Instagram"]) ||
                    !string.IsNullOrEmpty(accounts["Facebook"]))
                {
                    meta = MetaClient();
                }
            }
            catch { }
            SetProcessingFlag(ref supporterRefreshing, true);
            // One 90-second limit covers reading and drafting together.
            var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            supporterCancellation = tokenSource;
            CancellationToken token = tokenSource.Token;
            supporterNotice = "Refreshing comments…";
            UpdateSupporterRefreshStatus();
            try
            {
                // The view signature before reading is the baseline that partial signatures are
                // compared with, so views only redraw when merged data actually changes.
                string finished = await Task.Run(() => SupporterViewSignature(workspace));
                notice = finished;
                IEnumerable<Task<SupporterSource>> reads =
                    accounts.Select(pair => Task.Run(
                        () => ReadSupporterSource(
                            workspace,
                            pair.Key,
                            pair.Value,
                            meta,
                            selectedRange,
                            since,
                            token)));
                var tasks = reads.ToList();
                var completed = new List<SupporterSource>();
                Exception readingFailure = null;
                try
                {
                    while (tasks.Count > 0)
                    {
                        Task<SupporterSource> finishedRead = await Task.WhenAny(tasks);
                        tasks.Remove(finishedRead);
                        // Awaiting the finished task rethrows any exception it ended with, such as
                        // a cancellation.
                        SupporterSource finishedSource = await finishedRead;
                        completed.Add(finishedSource);
                        // A result that arrives after cancellation is counted in completed but is
                        // not merged.
                        token.ThrowIfCancellationRequested();
                        // A slow platform can hold one connection open while
                        // another has already returned comments. Show each
                        // connected inbox as soon as its data is available.
                        string partialNotice = await Task.Run(() => InboxSignature(
                            SupporterStore.Merge(
                                workspace,
                                finishedSource)));
                        // Partial redraws happen only while this run is still the newest, the same
                        // workspace is selected and the supporter view is showing.
                        if (generation == supporterRefreshGeneration &&
                            Wid == workspace &&
                            SupporterViewActive &&
                            partialNotice != notice)
                        {
                            notice = partialNotice;
                            RefreshSupporterViews();
                        }
                    }
                }
                catch (Exception readFailure)
                {
                    readingFailure = readFailure;
                }
                if (readingFailure != null)
                {
                    // Remaining reads are cancelled and awaited so none keep using the token after
                    // its source is disposed, then the first failure is rethrown with its original
                    // stack trace.
                    tokenSource.Cancel();
                    try
                    {
                        await Task.WhenAll(tasks);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    ExceptionDispatchInfo.Capture(readingFailure).Throw();
                }
                // Drafting runs only after an automatic refresh that is still current and when no
                // other drafting is in progress.
                if (!selectedRange &&
                    generation == supporterRefreshGeneration &&
                    !supporterWorking &&
                    Wid == workspace &&
                    SupporterViewActive)
                {
                    SetProcessingFlag(ref supporterWorking, true);
                    try
                    {
                        supporterNotice = finalNotice;
                        await DraftSupporterBatch(workspace, accounts, token);
                        // DraftSupporterBatch may replace supporterNotice, so its final value
                        // becomes the notice.
                        finalNotice = supporterNotice;
                    }
                    finally
                    {
                        SetProcessingFlag(ref supporterWorking, false);
                    }
                }
                string refreshLimitations =
                    SupporterSource.RefreshLimitations(completed);
                if (refreshLimitations.Length > 0)
                {
                    // With limitations "TikTok limited." and the default notice, the result is
                    // just "TikTok limited."; with a drafting notice it becomes "TikTok limited. "
                    // followed by that notice.
                    string noticeBase = finalNotice == "Comments refreshed."
                        ? refreshLimitations
                        : refreshLimitations + " " + finalNotice;
                    finalNotice = noticeBase;
                }
            }
            catch (OperationCanceledException)
            {
                finalNotice =
                    "Comment refresh stopped. " +
                    "Previously read comments were kept.";
            }
            catch (Exception ex)
            {
                finalNotice = ex.Message;
            }
            finally
            {
                // The shared cancellation field is cleared only if no newer run has already
                // replaced it with its own source.
                if (object.ReferenceEquals(supporterCancellation, tokenSource))
                    supporterCancellation = null;
                tokenSource.Dispose();
            }
            string baseline = null;
            try
            {
                // The signature after refreshing is compared with the one before; if reading it
                // fails, baseline stays null.
                baseline =
                    await Task.Run(() => SupporterViewSignature(workspace));
            }
            catch { }
            // Overlapping automatic reads must not clear the working flag
            // while another account is still reading comments.
            if (generation != supporterRefreshGeneration || Wid != workspace)
                return;
            SetProcessingFlag(ref supporterRefreshing, false);
            supporterNotice = finalNotice;
            if (SupporterViewActive)
            {
                // A selected range always redraws; an automatic refresh redraws only when the
                // snapshot changed.
                if (selectedRange ||
                    SupporterSnapshotNeedsRefresh(workspace, notice, baseline))
                {
                    RefreshSupporterViews();
                }
                UpdateSupporterRefreshStatus();
                // A range request queued during this run starts a new range refresh now that the
                // flags are clear.
                if (supporterRangePending)
                    await RefreshSupporters(true);
            }
        }

        /// <summary>
        /// async void, so every failure must be handled inside; the busy flag and the disabled
        /// workspace picker keep the workspace fixed while sign-in runs.
        /// </summary>
        private async void ConnectYouTubeCommentsAndAnalytics()
        {
            if (demo || busy || supporterWorking) return;
            string workspace = Wid;
            busy = true;
            workspacePicker.IsEnabled = false;
            bool openAccounts = false;
            bool refreshComments = false;
            // Sign-in is given up to five minutes before it counts as not finished.
            using (var cancellation =
                new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            {
                try
                {
                    await AccountConnections.CompleteYouTubeConnectionAsync(
                        workspace,
                        cancellation.Token);
                    refreshComments = true;
                    // Reports are recreated from Google after YouTube reconnects.
                    AnalyticsData.InvalidateReports(workspace);
                    // The supporter refresh only runs if the user is still on this workspace's
                    // supporter view; otherwise the page is re-rendered.
                    if (Wid == workspace && SupporterViewActive)
                    {
                        await RefreshSupporters(false);
                    }
                    else
                    {
                        Render();
                    }
                    Notify("YouTube comments and analytics connected.");
                }
                catch (OperationCanceledException)
                {
                    Notify("YouTube sign-in did not finish. You can try again from Accounts.");
                }
                catch (Exception ex)
                {
                    // The error dialog is shown only if the same workspace is still selected, and
                    // Yes leads to the Accounts page.
                    if (Wid == workspace)
                        openAccounts = UiNotice.Show(
                            this,
                            ex.Message,
                            "YouTube connection needs attention",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.None,
                            "Open Accounts") == MessageBoxResult.Yes;
                }
                finally
                {
                    busy = false;
                    workspacePicker.IsEnabled = true;
                }
            }
            // Navigation and sync happen after busy is cleared, and again only while the workspace
            // is unchanged.
            if (openAccounts && Wid == workspace)
                ShowPage("Accounts");
            else if (refreshComments && Wid == workspace)
                SyncYouTube();
        }
    }
}
