/*
 * Opens a modal review that replaces an Instagram native copy, which cannot be edited in place,
 * with a later app release. Before the dialog opens, it checks that the action, the connected
 * account, the linked source hash and the active workspace all agree. The save button passes the
 * captured values and the dialog's controls to SaveInstagramLegacyReplacement, which reads them
 * when clicked. Separately, ReconcileInstagramFeed polls the Meta feed for jobs shared in the
 * browser within two days, throttled per workspace, and applies the readback only when identities
 * stay consistent across the read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Web.Script.Serialization;
using QRCoder;
using System.Windows.Documents;
using System.Windows.Shapes;
using WinRT.Interop;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBoxAlias = System.Windows.MessageBox;

namespace SolleRia;

public partial class MainWindow : Window
{
    private async void ReviewInstagramLegacyReplacement(Window owner, UnifiedCorrectionAction action)
    {
        // Returns without any notice while another operation runs or in demo mode.
        if (busy || demo) return;
        // Captured so the check after the hashing await can tell whether the user switched
        // workspace meanwhile.
        var workspace = Wid;
        try
        {
            if (!InstagramLegacyReviewable(action) || action.WorkspaceId != workspace)
                throw new InvalidOperationException("Select the exact Instagram native copy and its current release first.");
            var identity = MetaIdentity();
            if (identity == null || identity.InstagramId != action.AccountId)
                throw new InvalidOperationException("Connect the same professional Instagram account first.");
            // A null group becomes an empty string and fails the prefix check, so unlinked copies
            // stop here.
            var group = NativeMediaGroups.Lookup(workspace, "Instagram", action.AccountId, action.RemoteId, action.ObservationKey);
            if (!(group ?? "").StartsWith("source-sha256:", StringComparison.Ordinal))
                throw new InvalidOperationException("Link this exact native copy to its original source in the library first.");
            // Strips the 14-character "source-sha256:" prefix, leaving only the hash.
            var hash = group.Substring(14);
            // SingleOrDefault throws if two library videos match the hash; the catch below shows
            // that as a notice like the other failures.
            var video = Videos.SingleOrDefault(v => SourceHashMatches(v, hash));
            if (video == null)
                throw new InvalidOperationException("The exact source is missing or its improved version needs review.");
            var source = CopyReviewSource(video);
            // Hashing runs off the UI thread; a mismatch throws and reaches the catch.
            await Task.Run(() => VerifyReviewSourceHash(source, hash));
            // If the workspace changed during hashing, the review is dropped silently rather than
            // opened against the wrong workspace.
            if (Wid != workspace) return;

            var zone = state.SettingsFor(workspace).TimeZoneId;
            // Caption precedence is the action's expected caption, then the source's caption, then
            // the caption seen on the old copy.
            var caption = action.ExpectedCaption ?? source.Caption ?? action.OriginalCaption;
            if (string.IsNullOrWhiteSpace(caption))
                throw new InvalidOperationException("Review this source’s caption in the library first. A replacement must carry the correct metadata.");
            // Expected title, tags and caption are written onto the review source object, so the
            // save sees the corrected metadata.
            if (!string.IsNullOrWhiteSpace(action.ExpectedTitle)) source.Title = action.ExpectedTitle;
            if (action.ExpectedTags != null) source.SeoTags = action.ExpectedTags.ToList();
            source.Caption = caption;
            var service = new InstagramLegacyReplacementService(Path.Combine(Store.DataDirectory, "instagram-legacy-replacements"),
                InstagramJobs(), CreateInstagramLegacyReplacement, null);
            // A null policy means this creator has no standing permission yet, which adds the
            // creator checkbox below.
            var policy = service.ReadPolicy(workspace, identity.InstagramId);

            // Height is clamped to 460–570: a 900 px window gives 850, capped at 570; a 400 px
            // window gives 350, raised to 460.
            var w = CreateThemedDialog("Instagram replacement review", 620, Math.Min(570, Math.Max(460, ActualHeight - 50)));
            w.Owner = owner;
            // Shared with the closing handler and the save callback, and disposed only after
            // ShowDialog returns.
            var lifetime = new CancellationTokenSource();
            w.Closing += (sender, e) => OnInstagramLegacyReplacementClosing(e, lifetime);

            var grid = new Grid { Margin = new Thickness(18) };
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            w.Content = grid;
            var body = new StackPanel();
            grid.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            body.Children.Add(Text("Later Instagram release", 16, Ink, true));
            body.Children.Add(Text("@" + identity.InstagramUsername + " · old copy " + action.RemoteId, AccountBodySize, Muted, false));
            var thumbnail = Thumbnail(source, 64, false, true, false, false);
            thumbnail.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(thumbnail);
            body.Children.Add(Text(DisplayTitle(source), 12, Ink, true));
            body.Children.Add(Text("Instagram does not offer a working native edit for this copy. This creates a later Midnight app release and keeps a manual cleanup task for the old native copy.", AccountBodySize, Muted, false));
            body.Children.Add(Text("Old release: " + CorrectionTime(action.OldUtc, zone), AccountBodySize, Muted, false));

            // Uses the proposed new time only when it is later than the old release; otherwise it
            // is one day after the old release.
            var target = action.NewUtc.HasValue && action.NewUtc > action.OldUtc ? action.NewUtc.Value : action.OldUtc.Value.AddDays(1);
            // Targets within 30 minutes or in the past move to one day from now. For example, a
            // target of 10:00 checked at 09:45 is before 10:15, so it becomes 09:45 tomorrow.
            if (target < DateTime.UtcNow.AddMinutes(30)) target = DateTime.UtcNow.AddDays(1);
            // Shown in the workspace's time zone, in the yyyy-MM-dd HH:mm form the user edits.
            var targetInput = Input(TimeZoneInfo.ConvertTimeFromUtc(target, TimeZoneInfo.FindSystemTimeZoneById(zone)).ToString("yyyy-MM-dd HH:mm"));
            body.Children.Add(Text("Later release · " + FriendlyZone(), AccountBodySize, Muted, false));
            body.Children.Add(targetInput);
            body.Children.Add(new TextBox
            {
                Text = caption, IsReadOnly = true, Height = 64, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 10)
            });

            CheckBox creator = null;
            if (policy == null)
            {
                creator = new CheckBox
                {
                    Content = "For this creator, allow later app releases with manual old-copy cleanup. Midnight must stay open, this workspace active and the PC awake.",
                    FontSize = AccountBodySize, Margin = new Thickness(0, 0, 0, 9)
                };
                // The plain string content is swapped for a wrapping TextBlock so the long
                // sentence fits the 620-wide dialog.
                creator.Content = new TextBlock { Text = Convert.ToString(creator.Content), TextWrapping = TextWrapping.Wrap };
                body.Children.Add(creator);
            }
            var exact = new CheckBox { Content = "I reviewed this exact old copy, source and current release in Instagram/Meta.", FontSize = AccountBodySize, Margin = new Thickness(0, 0, 0, 8) };
            var capacity = new CheckBox { Content = "I checked the later date has room for this video and no same-time release.", FontSize = AccountBodySize, Margin = new Thickness(0, 0, 0, 8) };
            // Both radio buttons share one group, so at most one old-copy choice can be selected.
            var absent = new RadioButton { GroupName = "InstagramOldCopy", Content = "I removed the old native copy and checked it is absent.", FontSize = AccountBodySize, Margin = new Thickness(0, 0, 0, 8) };
            var risk = new RadioButton { GroupName = "InstagramOldCopy", Content = "Leave the old copy for me to delete later; I accept both releases may appear until then.", FontSize = AccountBodySize, Margin = new Thickness(0, 0, 0, 10) };
            foreach (ToggleButton toggle in new ToggleButton[] { exact, capacity, absent, risk })
            {
                toggle.Content = new TextBlock { Text = Convert.ToString(toggle.Content), TextWrapping = TextWrapping.Wrap };
                body.Children.Add(toggle);
            }

            var status = Text("No release created. Native editing and cleanup are not automatic.", AccountBodySize, Muted, false);
            var footer = new StackPanel();
            footer.Children.Add(status);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(Button("Cancel", w.Close, false, false));
            // The controls themselves are passed, not their values, so their state is read at
            // click time.
            buttons.Children.Add(ProcessingButton("Save later app release",
                () => SaveInstagramLegacyReplacement(workspace, action, identity, source, hash, zone, caption, service, policy,
                    targetInput, creator, exact, capacity, absent, risk, status, w, lifetime), true, false));
            footer.Children.Add(buttons);
            Grid.SetRow(footer, 1);
            grid.Children.Add(footer);
            w.ShowDialog();
            lifetime.Dispose();
        }
        catch (Exception ex) { UiNotice.Show(owner, ex.Message, "Instagram replacement needs attention"); }
    }

    /// <summary>
    /// async void wrapper so the job loop can be started from a non-async context.
    /// </summary>
    private async void StartInstagramJobs()
    {
        await RunInstagramJobs();
    }

    private async Task<bool> ReconcileInstagramFeed(string workspace, List<InstagramLocalJob> jobs,
        MetaConnectionClient client, InstagramLocalJobRepository repo, CancellationToken token)
    {
        var now = DateTime.UtcNow;
        // Only jobs still awaiting a browser receipt and shared within the last two days are
        // reconciled.
        var waiting = jobs.Where(j => InstagramLocalJobRepository.AwaitsBrowserReceipt(j) && j.BrowserShareUtc >= now.AddDays(-2)).ToList();
        if (waiting.Count == 0)
        {
            // With nothing waiting, the throttle entry is cleared so a new job is checked on the
            // next pass.
            instagramReceiptNext.TryRemove(workspace, out _);
            return false;
        }
        if (instagramReceiptNext.TryGetValue(workspace, out var next) && next > now) return false;
        // The next-check time is set before the read, so a failed read also waits. Polling uses 30
        // seconds if any share is under ten minutes old, otherwise 600 seconds.
        instagramReceiptNext[workspace] = now.AddSeconds(waiting.Any(j => j.BrowserShareUtc >= now.AddMinutes(-10)) ? 30 : 600);

        var expected = client.GetIdentity(workspace);
        // Skips the network read unless some waiting job belongs to the currently connected
        // account.
        if (expected == null || !waiting.Any(j => j.Request.InstagramId == expected.InstagramId)) return false;
        var snapshot = await client.ReadAsync(workspace, token).ConfigureAwait(false);
        // Identity is read again after the await. It must still match the expected account and the
        // snapshot's account and page, so a reconnect during the read discards the snapshot.
        var current = client.GetIdentity(workspace);
        if (current == null || snapshot.Identity == null || snapshot.InstagramPublished == null
            || current.InstagramId != expected.InstagramId
            || snapshot.Identity.InstagramId != current.InstagramId
            || snapshot.Identity.PageId != current.PageId)
            return false;
        // The snapshot is saved only if at least one waiting job for this account matches a
        // published item.
        if (!waiting.Any(j => j.Request.InstagramId == current.InstagramId
                && InstagramLocalJobRepository.BrowserPublishedId(j, snapshot.InstagramPublished) != null))
            return false;
        client.SaveCurrentRead(workspace, snapshot, null);
        return ApplyInstagramReadback(workspace, current, snapshot, repo);
    }
}
