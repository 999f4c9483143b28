/*
 * Runs the Meta and Instagram connection flows for the current workspace. Each entry action stops
 * early in demonstration mode, builds a client, and runs each remote step through MetaOperation,
 * checking the result for null. After every await and after the modal picker, the workspace id
 * captured at the start is compared with Wid again, so a flow stops if the user switched
 * workspaces meanwhile. Facebook Page choice loops in SelectMetaPage until a Page is verified or
 * the user leaves. After a successful connection the shell is rebuilt and SyncMeta starts a read,
 * whose Instagram results are reconciled into the local job repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Works in two phases: PrepareInstagramSelectionAsync yields a choice holding the
        /// candidate accounts, the user picks one in a modal dialog, and
        /// CommitInstagramSelectionAsync receives that same choice object together with the chosen
        /// InstagramId.
        /// </summary>
        private async void ConnectInstagramAction()
        {
            MetaConnectionClient client;
            if (demo) { UiNotice.Show(this, "Live Instagram sign-in is disabled in demonstration mode.", "Demonstration mode"); return; }
            try { client = MetaClient(); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Instagram sign-in"); return; }
            // Captured before the first await so that later results can be dropped when Wid no
            // longer matches.
            var wid = Wid;

            var choice = await MetaOperation<MetaConnectionClient.InstagramChoice>(
                "Connect with Instagram",
                "In this workspace’s browser, choose Instagram and sign in with your Creator or Business account.",
                workspace => client.PrepareInstagramSelectionAsync(wid, workspace));
            if (choice == null || Wid != wid) return;
            var profiles = choice.Accounts;
            if (profiles == null || profiles.Length == 0) { Notify("Instagram returned no profiles for this workspace."); return; }

            MetaReadIdentity selected = null;
            // The height grows by 44 per profile from 190 and is capped at 440. For example, 3
            // profiles give 322, and 6 or more give 440 with the list scrolling.
            var picker = Dialog("Choose your Instagram account", 460, Math.Min(440, 190 + profiles.Length * 44));
            var dock = new DockPanel { Margin = new Thickness(20) };
            var prompt = Text("Choose the Instagram profile to connect to this workspace.", 14, Ink, false);
            // Top and Bottom are docked before the ScrollViewer is added last, so the scrolling
            // list fills the space left between the prompt and Cancel.
            DockPanel.SetDock(prompt, System.Windows.Controls.Dock.Top);
            dock.Children.Add(prompt);
            var cancel = Button("Cancel", picker.Close, false, false);
            cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            DockPanel.SetDock(cancel, System.Windows.Controls.Dock.Bottom);
            dock.Children.Add(cancel);
            var list = new StackPanel();
            foreach (var profile in profiles)
            {
                var candidate = profile;
                var name = string.IsNullOrWhiteSpace(candidate.InstagramUsername)
                    ? "Instagram account " + candidate.InstagramId
                    : "@" + candidate.InstagramUsername.TrimStart('@');
                // Only a lone profile gets the primary style. Clicking sets selected and closes
                // the dialog, while Cancel closes it with selected still null, which ends the flow
                // below.
                var button = Button("Connect " + name, () => { selected = candidate; picker.Close(); }, primary: profiles.Length == 1);
                button.Margin = new Thickness(0, 8, 0, 0);
                list.Children.Add(button);
            }
            dock.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            picker.Content = dock;
            picker.ShowDialog();
            if (selected == null || Wid != wid) return;
            var account = await MetaOperation(
                "Verify Instagram",
                "Checking access to @" + selected.InstagramUsername + ".",
                workspace => client.CommitInstagramSelectionAsync(wid, choice, selected.InstagramId, workspace));
            if (account != null && Wid == wid)
            {
                // The identity now held by the client for this workspace is handed to
                // MetaConnectionSettings.RetainIndependentSnapshot before the shell is rebuilt.
                MetaConnectionSettings.RetainIndependentSnapshot(wid, client.GetIdentity(wid), true);
                BuildShell();
                Notify("Connected @" + account.InstagramUsername + " with Instagram.");
                SyncMeta();
            }
        }

        /// <summary>
        /// ConnectAsync returns the Pages granted during consent, and the choice among them is left
        /// to SelectMetaPage.
        /// </summary>
        private async void ConnectMetaAction()
        {
            MetaConnectionClient client;
            if (demo) { UiNotice.Show(this, "Live Meta sign-in is disabled in demonstration mode.", "Demonstration mode"); return; }
            try { client = MetaClient(); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Meta sign-in"); return; }
            var wid = Wid;

            var pages = await MetaOperation<MetaReadCollection<MetaPageGrant>>(
                "Connect with Meta",
                "Complete consent in this workspace’s browser, then choose the Facebook Page. Publishing is not enabled.",
                workspace => client.ConnectAsync(wid, workspace));

            // A cancelled consent returns no page and must not select a
            // previously authorized connection.
            if (pages == null) return;
            BuildShell();
            await SelectMetaPage(client, wid, pages);
        }

        /// <summary>
        /// Each pass tries to find a likely Page, first the studio-confirmed one and otherwise the
        /// single Facebook Page named in the workspace schedule. If that Page is missing from the
        /// granted list, it is looked up and appended. The picker is then shown. Choosing
        /// "facebook" repeats consent and restarts the loop with the new list, and any other choice
        /// is verified and ends the method.
        /// </summary>
        private async Task SelectMetaPage(MetaConnectionClient client, string wid, MetaReadCollection<MetaPageGrant> dialogPages)
        {
            while (true)
            {
                if (Wid != wid) return;
                string provenPage = null;
                try
                {
                    var candidate = StudioConfirmedFacebookPage(wid);
                    if (candidate == null)
                    {
                        // Take(2) is enough to tell whether exactly one distinct Page id is
                        // planned. With two or more, candidate stays null because the schedule
                        // points to no single Page.
                        var planned = WorkspaceScheduleReader.Read(wid, "UTC").Items
                            .Where(r => r.Platform == "Facebook" && ValidMetaPageId(r.AccountId))
                            .Select(r => r.AccountId)
                            .Distinct()
                            .Take(2)
                            .ToList();
                        if (planned.Count == 1) candidate = planned[0];
                    }
                    if (candidate != null && dialogPages.Items != null && !dialogPages.Items.Any(p => p.PageId == candidate))
                    {
                        // The lookup is cancelled after 6 seconds. That cancellation,
                        // invalid-operation and HTTP failures are all caught below, so a failed
                        // lookup just shows the picker with the list it already had.
                        using (var sourceCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
                        {
                            var grant = await client.FindPlannerPageAsync(wid, candidate, sourceCancellation.Token);
                            if (grant != null)
                            {
                                // This adds to the caller's collection, so the found Page also
                                // appears in the picker.
                                dialogPages.Items.Add(grant);
                                provenPage = grant.PageId;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (InvalidOperationException) { }
                catch (System.Net.Http.HttpRequestException) { }

                if (Wid != wid) return;
                var page = MetaPagePicker(dialogPages);
                // A Page found through the lookup gets an "id:" prefix. Substring(3) strips the
                // prefix again before SelectPageAsync verifies it.
                if (page != null && page == provenPage) page = "id:" + page;
                // Wid is checked again because the picker is a modal dialog, during which the
                // workspace may have changed.
                if (Wid != wid || page == null) return;

                // "facebook" asks for consent again so that a Page can be chosen.
                if (page == "facebook")
                {
                    dialogPages = await MetaOperation<MetaReadCollection<MetaPageGrant>>("Choose your Facebook Page", "In Facebook, choose the Page you manage and allow access.", workspace => client.ConnectAsync(wid, workspace));
                    if (dialogPages == null) return;
                    continue;
                }

                // pendingMetaRead is cancelled before the new Page is verified. On success,
                // SyncMeta starts a fresh read.
                pendingMetaRead.Cancel();
                var account = await MetaOperation<MetaReadIdentity>("Verify selected Page", "Checking the selected Page and any linked professional Instagram identity through Meta.", workspace => client.SelectPageAsync(wid, page.StartsWith("id:", StringComparison.Ordinal) ? page.Substring(3) : page, workspace));
                if (account != null && Wid == wid) { BuildShell(); SyncMeta(); }
                return;
            }
        }

        /// <summary>
        /// Uses the saved authorization without new consent, then reuses the same Page selection
        /// loop.
        /// </summary>
        private async void ReadAuthorizedPagesAction()
        {
            MetaConnectionClient client;
            if (demo) { UiNotice.Show(this, "The Page shown is an explicit UI fixture. Live Page selection is disabled.", "Demonstration mode"); return; }
            try { client = MetaClient(); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Meta sign-in"); return; }
            var wid = Wid;
            var pages = await MetaOperation<MetaReadCollection<MetaPageGrant>>(
                "Read authorized Pages",
                "Retrieving only the Pages available through your saved Meta authorization.",
                workspace => client.DiscoverPagesAsync(wid, workspace));
            if (pages != null) await SelectMetaPage(client, wid, pages);
        }

        private async void ReadMetaAsync()
        {
            var wid = Wid;
            // In demonstration mode only the service check runs, with no account read.
            if (demo) { CheckMeta(); return; }
            MetaConnectionClient client;
            try { client = MetaClient(); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Personal connections"); return; }
            var snapshot = await MetaOperation("Read your profile", "Loading the current status and history for your independent connections.", work => client.ReadAsync(wid, work));
            if (snapshot == null) return;
            // A new empty MetaReadIdentity is used when the client holds none for the workspace,
            // so the comparison in ApplyInstagramReadback always gets an object.
            var current = client.GetIdentity(wid) ?? new MetaReadIdentity();
            if (!ApplyInstagramReadback(wid, current, snapshot, InstagramJobs())) return;
            // The read stops if the workspace changed or the read named no account.
            var page = snapshot.Identity;
            if (Wid != wid || page == null) return;
            BuildShell();
            // PageName is preferred. When it is null, the message shows "@" plus the Instagram
            // username.
            Notify("Checked independent connections for " + (page.PageName ?? "@" + page.InstagramUsername) + ".");
        }

        /// <summary>
        /// ReadMetaAsync is async void, so callers continue at once and its failures are reported
        /// inside it.
        /// </summary>
        private void SyncMeta() => ReadMetaAsync();

        private bool SameFacebookConnection(MetaReadIdentity current, MetaReadIdentity candidate)
        {
            // Connections count as the same when their PageId values are equal, including when
            // both are null.
            return current.PageId == candidate.PageId;
        }

        /// <summary>
        /// Returns false without touching anything if the Facebook Page or the repository instance
        /// changed since the caller captured them. Otherwise it returns true only when
        /// reconciliation did not throw. The shell is rebuilt through Dispatcher.Invoke even after
        /// a failed save.
        /// </summary>
        private bool ApplyInstagramReadback(string wid, MetaReadIdentity current, MetaReadSnapshot snapshot, InstagramLocalJobRepository jobs)
        {
            // The repositories are compared by reference. The readback is applied only while
            // InstagramJobs() still returns the instance the caller captured.
            if (!SameFacebookConnection(current, MetaClient().GetIdentity(wid) ?? new MetaReadIdentity()) || InstagramJobs() != jobs) return false;
            // Browser-shared reels found in the read feed are recorded as published.
            bool saved = true;
            try { jobs.ReconcileBrowserShares(wid, current.InstagramId, snapshot.InstagramPublished); }
            catch (Exception ex) { saved = false; Dispatcher.Invoke(() => UiNotice.Show(this, ex.Message, "Connection update couldn’t be saved")); }
            Dispatcher.Invoke(BuildShell);
            return saved;
        }
    }
}
