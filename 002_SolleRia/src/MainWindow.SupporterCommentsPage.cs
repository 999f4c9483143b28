/*
 * Builds the supporter comments page of the main window from the cached inbox, showing only
 * comments from the workspace's configured accounts, filtered by the selected platform, status and
 * range. Shared fields such as supporterInbox, supporterPlatform, supporterStatus,
 * supporterWorking and supporterNotice decide what is drawn, and each action changes them and
 * calls Render again. The first render for a workspace queues a background refresh. Helpers
 * serialize an inbox into a signature string, update the refresh button and notice text, and keep
 * a per-user platform order in settings that is rolled back if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;
using ListView = System.Windows.Controls.ListView;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using WinForms = System.Windows.Forms;
using Windows.Security.Credentials.UI;
using UserConsentVerifier = Windows.Security.Credentials.UI.UserConsentVerifier;
using UserConsentVerifierAvailability = Windows.Security.Credentials.UI.UserConsentVerifierAvailability;

namespace SolleRia;

public partial class MainWindow : Window
{
    private void RenderRealSupporters()
    {
        // The inbox is reassigned from the cache on every render, so later filters always read the
        // current copy.
        supporterInbox = CachedSupporterView();
        var accounts = SupporterAccounts();
        // Keeps only comments whose platform has a configured account equal to the comment's
        // account and that are not marked Missing; the ContainsKey check guards the indexer.
        var all = supporterInbox.Comments.Where(c => accounts.ContainsKey(c.Platform) && accounts[c.Platform] == c.Account && !c.Missing).ToList();
        // A comment with both a Draft and a SentId counts as Sent, not as a draft; the rows are
        // ordered newest first.
        var rows = all.Where(SupporterInRange)
            .Where(c => (supporterPlatform == "All" || c.Platform == supporterPlatform) &&
                        (supporterStatus == "All" ||
                         (supporterStatus == "Sent" && !string.IsNullOrEmpty(c.SentId)) ||
                         (supporterStatus == "Drafts" && !string.IsNullOrEmpty(c.Draft) && string.IsNullOrEmpty(c.SentId))))
            .OrderByDescending(c => c.CreatedUtc).ToList();
        var details = new StackPanel();
        // Counts shown platforms whose source is absent or not Complete; the count drives the
        // "need attention" label, the Open Accounts button and whether the empty view may appear.
        int incomplete = 0;
        foreach (var platform in new[] { "Instagram", "TikTok", "Facebook", "YouTube" })
        {
            if (supporterPlatform != "All" && supporterPlatform != platform) continue;
            // Indexing accounts here and below relies on SupporterAccounts returning a key for
            // every platform in this list; a missing key would throw KeyNotFoundException.
            var source = supporterInbox.Sources.FirstOrDefault(s => s.Platform == platform && s.Account == accounts[platform]);
            if (source is null || !source.Complete) incomplete++;
            // A read status from SupporterReadStatus takes precedence; otherwise the text is "Not
            // refreshed" when no source exists, or the source's own message.
            string message = SupporterReadStatus(supporterInbox, platform, accounts[platform]) ?? (source is null ? "Not refreshed" : source.Message);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var chip = PlatformChip(platform);
            chip.Margin = new Thickness(0, 0, 7, 0);
            DockPanel.SetDock(chip, Dock.Left);
            row.Children.Add(chip);
            // The time is appended only when ReceivedUtc has a value, shown in local time, for
            // example "Mar 4, 3:07 PM".
            row.Children.Add(Text(platform + " · " + message + (source?.ReceivedUtc is { } received ? " · " + received.ToLocalTime().ToString("MMM d, h:mm tt") : ""), AccountBodySize, Muted));
            details.Children.Add(row);
        }
        // One Meta button serves both Instagram and Facebook; it appears if either account is
        // non-empty and is disabled while a refresh is running.
        bool metaNeeded = accounts["Instagram"] != "" || accounts["Facebook"] != "";
        if (metaNeeded)
        {
            var connect = Button("Connect Meta comments", EnableMetaComments);
            connect.IsEnabled = !supporterWorking; connect.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            details.Children.Add(connect);
        }
        // Offered only when a YouTube channel is set but the granted scopes lack the force-ssl
        // scope.
        if (!string.IsNullOrEmpty(accounts["YouTube"]) &&
            !AccountConnections.GetGrantedYouTubeScopes(Wid).Contains("https://www.googleapis.com/auth/youtube.force-ssl"))
        {
            var connect = Button("Complete YouTube connection", ConnectYouTubeCommentsAndAnalytics);
            connect.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            connect.ToolTip = "Connect comments, replies and analytics for this channel";
            details.Children.Add(connect);
        }
        if (incomplete > 0) { var button = Button("Open Accounts", () => ShowPage("Accounts")); button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; details.Children.Add(button); }
        // Connections live above comments and never consume space when collapsed.
        var detailsPanel = new Border { Child = details, Visibility = Visibility.Collapsed, Background = AppearancePreferences.Brush("SurfaceAlt"), Padding = new Thickness(10), Margin = new Thickness(0, 3, 0, 7) };
        var headerActions = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        var actionRow = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(actionRow, Dock.Right);
        headerActions.Children.Add(actionRow);
        supporterToolbar = actionRow;
        // The lambda captures detailsPanel and toggles it between Visible and Collapsed; with two
        // incomplete sources the label reads "Connections · 2 need attention".
        var connections = Button("Connections" + (incomplete > 0 ? " · " + incomplete + " need attention" : ""), () => detailsPanel.Visibility = detailsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
        CompactSupporterAction(connections); actionRow.Children.Add(connections);
        var draft = ProcessingButton("Draft missing", async () =>
        {
            // A fresh token is stored per workspace, replacing any earlier entry, so other code
            // can cancel this draft run through DraftCancellations.
            var token = new CancellationTokenSource();
            DraftCancellations[Wid] = token;
            try
            {
                // The finally block still removes the token when this early return is taken.
                if (SupporterDraftBusy(Wid)) return;
                string? error;
                // The error text comes back through the out parameter, separately from the drafted
                // count.
                int drafted = await SupporterRunner.DraftMissingAsync(Wid, state.Settings, token.Token, out error);
                // The inbox is reloaded from the store after drafting so the page shows what the
                // run wrote, then saved back.
                supporterInbox = SupporterStore.Load(Wid);
                SupporterStore.Save(supporterInbox);
                // An error wins over the count; otherwise 1 gives "Prepared 1 AI reply." and 3
                // gives "Prepared 3 AI replies.".
                supporterNotice = error ?? (drafted > 0 ? $"Prepared {drafted} AI {(drafted == 1 ? "reply" : "replies")}." : "There are no eligible comments to draft.");
                supporterRefreshing = false;
                Render();
                UpdateSupporterRefreshStatus();
            }
            catch (OperationCanceledException) { }
            finally { DraftCancellations.TryRemove(Wid, out _); }
        });
        CompactSupporterAction(draft);
        draft.ToolTip = "Prepare up to 10 replies using your saved creator voice";
        // Enabled only when some visible row has neither a draft nor a sent reply, so the button
        // never starts a run with nothing to draft.
        draft.IsEnabled = !supporterWorking && rows.Any(c => string.IsNullOrEmpty(c.Draft) && string.IsNullOrEmpty(c.SentId));
        actionRow.Children.Add(draft);
        // A pause reason overrides the mode; otherwise "Send" and "Draft" map to their labels and
        // any other value reads as manual.
        string automation = !string.IsNullOrEmpty(state.Settings.SupporterAutomationPauseReason) ? "Auto replies paused" : state.Settings.SupporterAutomationMode == "Send" ? "Auto replies on" : state.Settings.SupporterAutomationMode == "Draft" ? "Auto drafts on" : "Manual replies";
        var modes = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        modes.Children.Add(Text("AI replies", 12, Ink, true));
        AddSupporterMode(modes, "Off", "Off", "Reply manually.");
        AddSupporterMode(modes, "Draft", "Ask for approval", "Draft replies in your creator voice and wait for Approve & send.");
        AddSupporterMode(modes, "Send", "Auto-send", "Draft and send eligible replies using this creator’s connected accounts.");
        // The mode selector is added to content ahead of the header row and the collapsible
        // details.
        content.Children.Add(modes);
        var count = Text(rows.Count + " saved conversations · " + rows.Count(c => !string.IsNullOrEmpty(c.SentId)) + " replied · " + automation, AccountBodySize, Muted);
        count.ToolTip = (!string.IsNullOrEmpty(state.Settings.SupporterAutomationPauseReason) ? state.Settings.SupporterAutomationPauseReason + " · " : "") + "Refreshes every minute while open · " + state.Settings.ProviderModel + " · " + state.Settings.BrandVoice;
        count.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        headerActions.Children.Add(count);
        content.Children.Add(headerActions);
        content.Children.Add(detailsPanel);
        // Notices starting with "Comments refreshed" are suppressed here.
        if (!string.IsNullOrEmpty(supporterNotice) && !supporterNotice.StartsWith("Comments refreshed")) { var note = Text(supporterNotice, AccountBodySize, Muted); note.Margin = new Thickness(0, 0, 0, 5); content.Children.Add(note); }
        // The empty view appears only when there are no rows and every shown source is complete;
        // otherwise the threads view is built even with zero rows.
        if (rows.Count == 0 && incomplete == 0)
        {
            AddEmptySupporterView(supporterWorking || supporterViewLoads.ContainsKey(Wid));
        }
        else content.Children.Add(SupporterThreads(rows.Select(r => new KeyValuePair<string, UIElement>(r.Platform, RealSupporterRow(r))), accounts));
        // Runs once per workspace: supporterLoadedWorkspace is set first, and BeginInvoke defers
        // the refresh until after this render; the finally block clears the working flag and
        // redraws even if the refresh throws.
        if (supporterLoadedWorkspace != Wid && !supporterWorking) { supporterLoadedWorkspace = Wid; Dispatcher.BeginInvoke(new Action(async () => { supporterWorking = true; Render(); try { await RefreshSupporters(); } finally { supporterWorking = false; Render(); UpdateSupporterRefreshStatus(); } })); }
    }

    private string SupporterViewSignature(string workspace)
    {
        // Loads a fresh inbox from the store rather than reading the cached supporterInbox.
        return InboxSignature(SupporterStore.Load(workspace));
    }

    private static string InboxSignature(SupporterInbox inbox)
    {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        // Comments are sorted by Key and sources by Platform, so inboxes with the same listed
        // fields in a different stored order give the same string; fields not listed here never
        // affect it.
        return serializer.Serialize(inbox.Comments.OrderBy(c => c.Key).Select(c => new { c.Key, c.Workspace, c.PostId, c.PostTitle, c.Author, c.AuthorAvatarUrl, c.CreatorAvatarUrl, c.Text, c.CreatedUtc, c.Draft, c.SentText, c.SentId, c.SendState, c.CanReply, c.Missing }).ToList()) +
            serializer.Serialize(inbox.Sources.Select(s => new { s.Platform, s.Account, s.Complete, s.Message }).OrderBy(s => s.Platform).ToList());
    }

    private void UpdateSupporterRefreshStatus()
    {
        // While supporterRefreshing is set the button reads "Refreshing…" and is disabled so a
        // second refresh cannot be started from it.
        if (supporterRefreshButton is not null) { supporterRefreshButton.Content = supporterRefreshing ? "Refreshing…" : "Refresh"; supporterRefreshButton.IsEnabled = !supporterRefreshing; }
        if (supporterPreviewStatus is not null) supporterPreviewStatus.Text = supporterNotice;
    }

    private void CompactSupporterAction(Button button)
    {
        // Connections/draft/refresh actions sit above comments, so keep them compact.
        button.FontSize = AccountBodySize; button.Padding = new Thickness(7, 3, 7, 3);
        // MinHeight 24 keeps the reduced padding from shrinking the button below a clickable size.
        button.MinHeight = 24; button.Margin = new Thickness(0, 0, 5, 0);
    }

    // Shared by the real comments panel and the empty connect state: default account
    // cards always expose platform ordering, ignoring stale unconnected entries.
    private List<string> SupporterOrder()
    {
        string[] defaults = ["YouTube", "Instagram", "TikTok", "Facebook"];
        // Saved names that are known platforms come first, then the defaults; Distinct keeps first
        // occurrences, so a saved ["TikTok", "Snapchat"] gives TikTok, YouTube, Instagram,
        // Facebook, and a null setting gives the defaults.
        return (state.Settings.SupporterPlatformOrder ?? new()).Where(p => defaults.Contains(p)).Concat(defaults).Distinct().ToList();
    }

    private void MoveSupporterPlatform(string platform, int direction)
    {
        var order = SupporterOrder();
        // Direction is an offset, usually -1 or 1; a move past either end, or of an unknown
        // platform, is ignored.
        int index = order.IndexOf(platform), next = index + direction;
        if (index < 0 || next < 0 || next >= order.Count) return;
        // For YouTube, Instagram, TikTok, Facebook, moving TikTok by -1 gives index 2 and next 1,
        // producing YouTube, TikTok, Instagram, Facebook.
        order.RemoveAt(index); order.Insert(next, platform);
        // The previous order is kept so it can be restored if saving or rendering throws, leaving
        // settings unchanged.
        var previous = state.Settings.SupporterPlatformOrder;
        state.Settings.SupporterPlatformOrder = order;
        try { Save(); supporterFocusPlatform = platform; Render(); }
        catch (Exception ex) { state.Settings.SupporterPlatformOrder = previous; UiNotice.Show(this, ex.Message, "Column order could not be saved"); }
    }
}
