/*
 * Automates replies to supporter comments and refreshes the Supporters page for the main window.
 * DraftSupporterBatch loads the workspace's inbox and drafts a reply for each eligible queued
 * comment. In Send mode it also posts each reply through the YouTube or Meta client, recording the
 * row's state in SupporterStore before and after the network call. Any failure turns automation
 * off and saves a pause reason. The small handlers re-check the current workspace after each await
 * before acting. RefreshTikTokSupporters reports only public comment counts from a TikTok snapshot
 * that is cached for up to a day.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        async Task DraftSupporterBatch(string workspace, Dictionary<string, string> accounts, CancellationToken token)
        {
            Settings settings = state.SettingsFor(workspace);
            string mode = settings.SupporterAutomationMode;
            // Any other mode, such as Off, returns before the license call or any store access.
            if (mode != "Draft" && mode != "Send") return;
            DesktopLicense.Feature(workspace, "autoReply");
            // The inbox is loaded on the thread pool so reading the store does not block the UI
            // thread.
            SupporterInbox inbox = await Task.Run(() => SupporterStore.Load(workspace));
            // At most the ten newest queued comments that the automation policy allows are taken
            // per batch. Rows held back for missing context are skipped.
            List<SupporterComment> rows = inbox.Comments
                .Where(c => c.Status == "Queued" && c.RetryReason != "Missing context"
                    && SupporterAutomation.Eligible(c, inbox, accounts, mode, DateTime.UtcNow))
                .OrderByDescending(c => c.CreatedUtc)
                .Take(10).ToList();
            int completed = 0;
            // This stays true only between MarkSending and the end of the send, when a failure
            // leaves it unknown whether the platform received the reply.
            bool uncertainSend = false;
            foreach (SupporterComment item in rows)
            {
                SupporterComment row = item;
                token.ThrowIfCancellationRequested();
                // A change of workspace, view or mode ends the batch quietly, without pausing
                // automation; the check repeats after the drafting await because any of these can
                // change while it runs.
                if (Wid != workspace || !SupporterViewActive || settings.SupporterAutomationMode != mode) break;
                uncertainSend = false;
                try
                {
                    // For example, the third of ten rows in Send mode shows "Auto replying · 3 of
                    // 10".
                    supporterNotice = (mode == "Send" ? "Auto replying" : "Auto drafting") + " · " + (completed + 1) + " of " + rows.Count;
                    RefreshSupporterViews();
                    // An existing non-blank draft is reused, so the provider is called only for
                    // rows without one.
                    string text = row.Draft;
                    if (string.IsNullOrWhiteSpace(text))
                        text = await Integrations.DraftSupporterReply(settings, workspace, row);
                    token.ThrowIfCancellationRequested();
                    if (Wid != workspace || !SupporterViewActive || settings.SupporterAutomationMode != mode) break;
                    // The draft is saved before any send, so the text survives if the send fails.
                    SupporterStore.Edit(workspace, row.Key, c =>
                    {
                        c.Draft = text; c.DraftProvider = settings.Provider; c.DraftModel = Integrations.AIModelFor(settings);
                        c.DraftContext = "Full source context used"; c.RetryReason = "";
                    });
                    if (mode == "Send")
                    {
                        // The account that queued the comment must still be the connected account
                        // for its platform; a mismatch throws and pauses automation without
                        // marking the row unconfirmed.
                        if (SupporterAccounts()[row.Platform] != row.Account) throw new InvalidOperationException("Connected account changed.");
                        // The sending state is written before the network call, so a crash
                        // mid-send leaves a record of the attempt.
                        SupporterStore.Edit(workspace, row.Key, c => SupporterReplyState.MarkSending(c, text, c.Platform == "YouTube" ? "YouTube workspace app" : MetaConfig()?.BaseUrl));
                        uncertainSend = true;
                        string id = row.Platform == "YouTube"
                            ? await AccountConnections.SendCommentReplyAsync(workspace, row, text, token)
                            : await MetaClient().SendCommentReplyAsync(workspace, row, text, token);
                        // The id returned by the platform is stored with the sent reply.
                        SupporterStore.Edit(workspace, row.Key, c => SupporterReplyState.MarkSent(c, text, id));
                    }
                    completed++;
                }
                catch (Exception ex)
                {
                    // A reply that may already be posted is marked unconfirmed instead of being
                    // left queued for another send.
                    if (uncertainSend)
                        SupporterStore.Edit(workspace, row.Key, c => SupporterReplyState.Unconfirmed(c));
                    // Every failure, including cancellation, switches automation off and persists
                    // that; the reason is chosen in order: a send needing verification, then a
                    // stop, then the exception message.
                    settings.SupporterAutomationMode = "Off";
                    settings.SupporterAutomationPauseReason = uncertainSend
                        ? "A reply needs verification before automation resumes."
                        : ex is OperationCanceledException ? "Automation stopped." : ex.Message;
                    Save();
                    supporterNotice = "Automation paused · " + settings.SupporterAutomationPauseReason;
                    return;
                }
            }
            // If the loop broke early or nothing completed, the last progress notice is left in
            // place.
            if (completed > 0)
                supporterNotice = completed + (mode == "Send" ? " replies sent and confirmed." : " drafts ready for your approval.");
        }

        async Task RefreshSupportersNow()
        {
            await RefreshSupporters(true);
        }

        async void ClearSupporterFilters()
        {
            // Only a change of the day range triggers a reload; the platform and status resets
            // just re-render from cached data.
            bool changed = supporterDays != 0;
            supporterDays = 0;
            supporterPlatform = "All";
            supporterStatus = "All";
            RefreshSupporterViewsCached();
            // Demo mode never refreshes from the network.
            if (demo || !changed) return;
            await RefreshSupporters(true);
        }

        async Task RunSupporterAutomation()
        {
            await DraftSupporterBatch();
        }

        async void RefreshSupportersIfVisible()
        {
            // Refreshes without the forced flag, and only while the Supporters page is showing.
            if (page != "Supporters") return;
            await RefreshSupporters(false);
        }

        async void EnableMetaComments()
        {
            if (demo) return;
            string workspace = Wid;
            MetaConnectionClient meta;
            try { meta = MetaClient(); }
            catch (Exception ex)
            {
                // The Accounts page opens only if the user agrees and the workspace has not
                // changed while the dialog was open.
                if (UiNotice.Show(this, ex.Message, "Meta comment access", MessageBoxButton.YesNo, MessageBoxImage.None, "Open Accounts") == MessageBoxResult.Yes && Wid == workspace)
                    ShowPage("Accounts");
                return;
            }
            var approved = await MetaOperation(
                "Enable Meta comments & replies",
                "Approve comment access in MM for the same connected Page and Instagram account. No reply will be sent.",
                token => meta.RefreshCommentAccessAsync(workspace, token));
            // A null result means access was not approved; the refresh is also skipped if the user
            // moved away meanwhile.
            if (approved == null || Wid != workspace || !SupporterViewActive) return;
            await RefreshSupporters(false);
        }

        async Task<SupporterSource> RefreshTikTokSupporters(string workspace, string account, bool refresh, CancellationToken token)
        {
            var config = new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) };
            string root = Path.Combine(Store.DataDirectory, "tiktok-connections");
            var meta = new MetaBrokerHttpTransport();
            var client = new TikTokConnectionClient(config, root, meta, _ => false);
            var published = client.GetCachedPublished(workspace);
            bool checkFailed = false;
            // A snapshot observed 30 hours ago is older than one day, so it is re-read even when
            // refresh is false.
            if (refresh || published == null || published.ObservedUtc < DateTime.UtcNow.AddDays(-1))
            {
                try { published = await client.ReadPublishedAsync(workspace, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    if (published == null || published.Identity == null || published.Identity.OpenId != account)
                        throw;
                    checkFailed = true;
                }
            }
            // Only videos that report a comment count are summed; a snapshot for another account
            // yields no counts.
            var counts = published == null || published.Identity == null || published.Identity.OpenId != account || published.Videos == null
                ? new List<long>()
                : published.Videos.Where(v => v.Comments.HasValue).Select(v => v.Comments.Value).ToList();
            // Counts of 12 and 30 give "42 lifetime comments across 2 public videos", followed by
            // the local check time.
            string totalText = counts.Count == 0 ? "" : counts.Sum() + " lifetime comments across " + counts.Count + " public videos · " + published.ObservedUtc.ToLocalTime().ToString("MMM d, h:mm tt") + ". ";
            return new SupporterSource { Platform = "TikTok", Account = account, RefreshFailed = checkFailed,
                Message = (checkFailed ? "Refresh failed. Showing the previous check. " : "") + totalText + "Comment text and replies are unavailable through this connection." };
        }
    }
}
