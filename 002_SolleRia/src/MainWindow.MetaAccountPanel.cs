/*
 * Builds the main window's creator-account cards and connects the Facebook and Instagram cards to
 * a Meta connection service. BrowserAccounts sends YouTube, Facebook, Instagram and TikTok to
 * their own panels and gives every other platform a generic browser-tool card. Meta state is read
 * in a chain: MetaConfig loads the workspace settings, MetaClient builds or reuses a client for
 * them, MetaIdentity asks that client for the verified identity, and MetaSnapshot returns cached
 * post data only when it belongs to that identity. Read failures are stored in metaError and the
 * read returns null. In demo mode, fixtures set by MetaDemoForSmoke replace live reads.
 * SmokeMetaDialog uses those fixtures to check a dialog, saves a screenshot and closes the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace SolleRia;

public partial class MainWindow : Window
{
        /// <summary>
        /// Appends a notice, then one card per platform in the order OrderCreatorPlatforms returns,
        /// to the shared content panel.
        /// </summary>
        private void BrowserAccounts()
        {
            var notice = Stack(Text("Open Studio in MM to sign in. Use the connection buttons for platform permissions.", AccountBodySize, Ink, false));
            notice.ToolTip = "YouTube uses Google; Facebook Pages and professional Instagram use Meta. Native queue coverage varies. TikTok browser tools are experimental.";
            content.Children.Add(new Border { Child = notice, Background = Hex("#F0F4F8"), BorderBrush = Hex("#DDE4ED"), BorderThickness = new Thickness(0), Padding = new Thickness(12), Margin = new Thickness(0, 0, 12, 12) });

            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            grid.SizeChanged += (_, e) =>
            {
                // Switches layout at 840 px: a grid 800 px wide shows one column and one 900 px
                // wide shows two, and Columns is set only when the value changes.
                var columns = e.NewSize.Width < 840 ? 1 : 2;
                if (grid.Columns != columns) grid.Columns = columns;
            };
            foreach (var platform in OrderCreatorPlatforms(connectedCreatorPlatforms)) {
                {
                    // Platforms with their own panels skip the generic card; continue moves
                    // straight on to the next platform.
                    if (platform == "YouTube") { grid.Children.Add(SupportedYouTubePanel()); continue; }
                    if (platform == "Facebook" || platform == "Instagram") { grid.Children.Add(SupportedMetaPanel(platform)); continue; }
                    if (platform == "TikTok") { grid.Children.Add(SupportedTikTokPanel()); continue; }
                    // Counts are keyed by Wid and platform joined with "|". When the key is
                    // missing, count stays 0 and the card reads as an unverified experimental
                    // tool.
                    browserPageCounts.TryGetValue(Wid + "|" + platform, out var count);
                    var title = new DockPanel();
                    var icon = PlatformChip(platform); icon.Width = 22; icon.Height = 22; icon.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(icon, Dock.Left); title.Children.Add(icon);
                    title.Children.Add(Text(platform, 18, Ink, true));
                    // The body starts as title, status line, spacer, warning, spacer. Later
                    // inserts at index 2 therefore land just below the status line.
                    var body = Stack(title, Text(count > 0 ? $"{count} open pages · identity not verified" : "Experimental browser tool · not verified", 12, Muted, false), new Border { Height = 14 }, Text("The platform may block automated sign-in. Use its official browser or app if refused.", 13, Muted, false), new Border { Height = 15 });
                    var row = new WrapPanel();
                    var sign = Button("Open sign-in", () => BrowserOperation(platform, "open"), true);
                    sign.FontSize = 12;
                    sign.Padding = new Thickness(AccountBodySize, 10, AccountBodySize, 10);
                    row.Children.Add(sign);
                    var list = Button("Check browser", () => BrowserOperation(platform, "list"));
                    list.FontSize = 12;
                    list.Padding = new Thickness(AccountBodySize, 10, AccountBodySize, 10);
                    row.Children.Add(list);
                    // Only platforms with native batches get a schedule button and an observation
                    // count.
                    var batches = NativeBatches(platform);
                    if (batches.Count > 0)
                    {
                        var view = Button("View schedule", () => OpenImportedPlatform(platform));
                        view.FontSize = 12;
                        view.Padding = new Thickness(9, 10, 9, 10);
                        row.Children.Add(view);
                        // Sums items whose Status is exactly "Scheduled" across all batches. For
                        // example, batches holding 3 and 1 scheduled items give "4 native schedule
                        // observations".
                        body.Children.Insert(2, Text(batches.Sum(b => b.Items.Count(i => i.Status == "Scheduled")) + " native schedule observations · partial cache", AccountBodySize, Muted, false));
                    }
                    if (platform == "YouTube")
                    {
                        var read = Button("Read channel", ReadBrowserYouTube);
                        read.FontSize = 12;
                        read.Padding = new Thickness(9, 10, 9, 10);
                        row.Children.Add(read);
                        // The observation line is added only when BrowserObservation returns one.
                        var observation = BrowserObservation();
                        if (observation != null)
                        {
                            var show = Button("", ShowBrowserObservation);
                            var label = Text(observation.DisplayName + " · " + observation.Rows.Count + " visible rows (partial)", AccountBodySize, Ink, true);
                            // The label stays on one line and ends in an ellipsis within the 350
                            // px button. The tooltip repeats the name and adds the observation
                            // time in local short format.
                            label.TextWrapping = TextWrapping.NoWrap;
                            label.TextTrimming = TextTrimming.CharacterEllipsis;
                            show.Content = label; show.MaxWidth = 350;
                            show.ToolTip = observation.DisplayName + " · Partial observation from " + observation.ObservedUtc.ToLocalTime().ToString("g");
                            show.FontSize = AccountBodySize; show.Padding = new Thickness(0, 5, 0, 0); show.BorderThickness = new Thickness(0); show.Background = Brushes.Transparent;
                            show.HorizontalAlignment = HorizontalAlignment.Left;
                            // When both inserts run, this one goes in after the schedule line, so
                            // it ends up directly below the status line and above it.
                            body.Children.Insert(2, show);
                        }
                    }
                    body.Children.Add(row);
                    // Generic cards get only a bottom border, with right and bottom margins to
                    // separate them in the grid.
                    grid.Children.Add(new Border { Child = body, Background = AppearancePreferences.Brush("Surface"), BorderBrush = Hex("#DDE4ED"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 6, 15, 16), Margin = new Thickness(0, 0, 23, 16) });
                }
            }
            content.Children.Add(grid);
        }

        /// <summary>
        /// Runs only in demo mode. It stores a fixture identity and snapshot, which MetaIdentity
        /// and MetaSnapshot then return instead of making live reads, and opens the Accounts page
        /// with accountsBrowser set.
        /// </summary>
        public void MetaDemoForSmoke()
        {
            if (!demo) throw new InvalidOperationException("Use isolated demonstration mode.");
            demoMetaIdentity = new MetaReadIdentity { PageId = "111", PageName = "Example Page (UI fixture)", InstagramId = "222", InstagramUsername = "example_fixture", ObservedUtc = DateTime.UtcNow };
            // The two Facebook collections are marked complete and the Instagram one is not, and
            // it carries an UnavailableReason. The cards therefore show both the complete and the
            // incomplete coverage text.
            demoMetaSnapshot = new MetaReadSnapshot { Identity = demoMetaIdentity, ObservedUtc = DateTime.UtcNow, FacebookScheduled = new MetaReadCollection<MetaObservedPost> { Items = new List<MetaObservedPost> { new MetaObservedPost { Id = "111_333", Platform = "Facebook", AccountId = "111", Caption = "Example scheduled post — explicit UI fixture", ScheduledUtc = DateTime.UtcNow.AddDays(2), IsPublished = false } }, Complete = true }, FacebookPublished = new MetaReadCollection<MetaObservedPost> { Items = new List<MetaObservedPost> { new MetaObservedPost { Id = "111_444", Platform = "Facebook", AccountId = "111", Caption = "Example published Page post — UI fixture", PublishedUtc = DateTime.UtcNow.AddDays(-2), IsPublished = true } }, Complete = true }, InstagramPublished = new MetaReadCollection<MetaObservedPost> { Items = new List<MetaObservedPost> { new MetaObservedPost { Id = "555", Platform = "Instagram", AccountId = "222", Caption = "Example professional Instagram media — UI fixture", PublishedUtc = DateTime.UtcNow.AddDays(-1), IsPublished = true } }, Complete = false, UnavailableReason = "Explicit UI fixture with a partial collection." } };
            accountsBrowser = true; ShowPage("Accounts");
        }

        /// <summary>
        /// Needs the fixture identity set by MetaDemoForSmoke. The check is queued before the
        /// dialog is opened below, at ApplicationIdle priority, so it runs only once the dispatcher
        /// has nothing busier to do after that window appears.
        /// </summary>
        public void SmokeMetaDialog(bool pagePicker, bool emptyPages = false)
        {
            if (!demo || demoMetaIdentity == null) throw new InvalidOperationException("Use explicit --smoke-meta-demo.");
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // The dialog is taken to be the first application window other than this one. If
                // there is none, the main window closes and no result file or screenshot is
                // written.
                var dialog = Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x != this);
                if (dialog == null) { Close(); return; }
                dialog.UpdateLayout();
                // The empty-listing case passes only if the first text box is blank and the
                // "Verify Page ID" button exists and is disabled. Any other state sets exit code 1
                // and writes a FAILED line.
                if (pagePicker && emptyPages)
                {
                    var entry = VisualDescendants<TextBox>(dialog).FirstOrDefault();
                    var button = VisualDescendants<Button>(dialog).FirstOrDefault(b => Convert.ToString(b.Content) == "Verify Page ID");
                    if (entry == null || entry.Text.Length != 0 || button == null || button.IsEnabled) { Environment.ExitCode = 1; File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "meta-picker-test-result.txt"), "FAILED: empty enumeration fallback prefilled identity or allowed verification without an explicit ID."); }
                    else File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "meta-picker-test-result.txt"), "PASS: empty/partial Page listing offers blank explicit ID; verification remains disabled until numeric entry.");
                }
                else if (pagePicker)
                {
                    // The single-Page case passes only if the first list box has no selection
                    // (SelectedIndex -1) and "Verify selected Page" exists and is disabled.
                    var list = VisualDescendants<ListBox>(dialog).FirstOrDefault();
                    var button = VisualDescendants<Button>(dialog).FirstOrDefault(b => Convert.ToString(b.Content) == "Verify selected Page");
                    if (list == null || list.SelectedIndex != -1 || button == null || button.IsEnabled) { Environment.ExitCode = 1; File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "meta-picker-test-result.txt"), "FAILED: Page picker selected a default or enabled verification prematurely."); }
                    else File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "meta-picker-test-result.txt"), "PASS: one authorized Page is not preselected; verification stays disabled until explicit user selection.");
                }
                // Renders the dialog at 96 DPI at its actual size. The screenshot is taken in
                // every case, including after a failed check.
                var bitmap = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(dialog);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // The file name uses this main window's Width and Height, not the dialog's. For
                // example, a 1280×800 window in picker mode gives "app-meta-pages-1280x800.png".
                using (var output = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (pagePicker ? (emptyPages ? "app-meta-pages-empty-" : "app-meta-pages-") : "app-meta-data-") + (int)Width + "x" + (int)Height + ".png"))) encoder.Save(output);
                // Closing both windows ends the smoke run once its result is written.
                dialog.Close(); Close();
            }));
            // The fixture offers either one Page grant or none. The empty list is marked
            // incomplete with a reason, which is the input the empty-listing check above expects.
            if (pagePicker)
                MetaPagePicker(new MetaReadCollection<MetaPageGrant> { Items = emptyPages ? new List<MetaPageGrant>() : new List<MetaPageGrant> { new MetaPageGrant("111", "Example Page — UI fixture", "222", new string[0], "offline-ui-fixture") }, Complete = !emptyPages, UnavailableReason = emptyPages ? "Explicit UI fixture: listing omitted an asset already authorized by the user." : null });
            else ShowMetaData("Facebook");
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each match before that match's own
        /// descendants. The root itself is never yielded. Results come lazily, so FirstOrDefault
        /// stops at the first hit.
        /// </summary>
        static IEnumerable<T> VisualDescendants<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed) yield return typed;
                foreach (var nested in VisualDescendants<T>(child)) yield return nested;
            }
        }

        /// <summary>
        /// Returns null in demo mode or when loading throws. Each attempt first clears metaError,
        /// so the message left there always comes from the latest failure.
        /// </summary>
        private MetaBrokerConfig MetaConfig()
        {
            if (demo) return null;
            try { metaError = null; return MetaConnectionSettings.ReuseConfig(Wid, state.Workspaces.Select(w => w.Id)); }
            catch (Exception ex) { metaError = ex.Message; return null; }
        }
        /// <summary>
        /// Throws when there is no config. Callers either check MetaConfig first or catch the
        /// exception.
        /// </summary>
        private MetaConnectionClient MetaClient()
        {
            var config = MetaConfig();
            if (config == null) throw new InvalidOperationException("Meta sign-in is unavailable in this Midnight build. Update Midnight or contact support.");
            var workspace = Wid;
            // The cache key joins workspace, normalized base URL, app ID and Graph version. A
            // change to any of them builds a new client, and an unchanged key reuses the existing
            // one.
            var key = workspace + "|" + new System.Uri(config.BaseUrl).AbsoluteUri + "|" + config.AppId + "|" + config.GraphVersion;
            if (metaClient == null || metaClientKey != key)
            {
                // Connection data is stored under the data directory in "meta-connections". The
                // permission callback captures the workspace current at creation time.
                metaClient = new MetaConnectionClient(config, Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(new System.Uri(config.BaseUrl)),
                    url => OpenMetaPermissionsInMM(workspace, url));
                metaClientKey = key;
            }
            return metaClient;
        }
        /// <summary>
        /// In demo mode returns the fixture. A null config short-circuits before MetaClient, which
        /// would otherwise throw.
        /// </summary>
        private MetaReadIdentity MetaIdentity()
        {
            if (demo) return demoMetaIdentity;
            try { return MetaConfig() == null ? null : MetaClient().GetIdentity(Wid); } catch (Exception ex) { metaError = ex.Message; return null; }
        }
        private MetaReadSnapshot MetaSnapshot()
        {
            if (demo) return demoMetaSnapshot;
            // A cached snapshot is returned only if both its PageId and InstagramId equal the
            // current identity's. A snapshot saved for a different Page therefore yields null.
            try { var identity = MetaIdentity(); if (identity == null) return null; var cached = MetaConnectionSettings.LoadSnapshot(Wid); return cached != null && cached.Identity != null && cached.Identity.PageId == identity.PageId && cached.Identity.InstagramId == identity.InstagramId ? cached : null; }
            catch (Exception ex) { metaError = ex.Message; return null; }
        }
        /// <summary>
        /// Formats as count, then state. For example, 5 items with Complete false and Truncated
        /// true give "5 cached · truncated". A null collection gives "not read yet", and null Items
        /// counts as 0.
        /// </summary>
        private static string MetaCoverage<T>(MetaReadCollection<T> records)
            => records == null ? "not read yet" : (records.Items == null ? 0 : records.Items.Count) + " cached · " + (records.Complete ? "read complete" : records.Truncated ? "truncated" : "partial / unavailable");
        private UIElement SupportedMetaPanel(string platform)
        {
            var identity = MetaIdentity();
            bool instagram = platform == "Instagram";
            // Instagram counts as connected only with an InstagramId, Facebook only with a PageId,
            // so one identity can connect one card and not the other.
            bool connected = identity != null && !string.IsNullOrWhiteSpace(instagram ? identity.InstagramId : identity.PageId);
            bool dedicatedInstagram = instagram && !demo && MetaConfig() != null && MetaClient().HasStandaloneInstagram(Wid);
            var snapshot = MetaSnapshot();
            // In demo mode, readiness means the fixture exists. hasGrant is never queried there
            // and stays false.
            bool brokerReady = demo ? demoMetaIdentity != null : MetaConfig() != null;
            bool hasGrant = false;
            if (!demo && brokerReady) { try { hasGrant = MetaClient().HasAuthorization(Wid); } catch (Exception ex) { metaError = ex.Message; } }
            var title = new DockPanel();
            var icon = PlatformChip(platform); icon.Width = 22; icon.Height = 22; icon.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(icon, Dock.Left); title.Children.Add(icon);
            title.Children.Add(Text(platform, 18, Ink, true));
            // Status is chosen in order: connected name, Instagram card with an identity but no
            // linked account, authorization awaiting a Page choice, service ready, otherwise
            // unavailable.
            var status = connected ? (instagram ? "@" + identity.InstagramUsername : identity.PageName) : identity != null && instagram ? "No linked professional Instagram" : hasGrant ? "Authorization received · choose a Page" : brokerReady ? "Not connected" : "Sign-in unavailable in this build";
            var statusText = Text(status, 12, connected ? Hex("#138F80") : Muted, connected); statusText.TextWrapping = TextWrapping.NoWrap; statusText.TextTrimming = TextTrimming.CharacterEllipsis; statusText.ToolTip = status;
            var detail = connected ? (snapshot == null ? "Identity verified; sync to read available posts." : instagram ? "Published: " + MetaCoverage(snapshot.InstagramPublished) : "API schedules: " + MetaCoverage(snapshot.FacebookScheduled) + " · Published: " + MetaCoverage(snapshot.FacebookPublished)) : instagram ? "Connect your Creator or Business account with Instagram, or use a linked Facebook Page." : "Choose a Facebook Page through Meta’s permission window in MM. Reads available Page posts and schedule data.";
            var batches = NativeBatches(platform);
            // When connected and native batches exist, this replaces the API coverage text. With
            // no snapshot, the published part reads "not read yet".
            if (connected && batches.Count > 0) detail = "Native: " + batches.Sum(b => b.Items.Count(i => i.Status == "Scheduled")) + " observed (partial) · Published: " + MetaCoverage(snapshot == null ? null : instagram ? snapshot.InstagramPublished : snapshot.FacebookPublished);
            var body = new StackPanel();
            var publishing = Text(detail, 12, Muted);
            var row = new WrapPanel();
            row.Children.Add(EmbeddedAccountButton(platform));
            if (instagram && !connected) row.Children.Add(Button("Connect with Instagram", ConnectInstagram));
            // The actions follow the connection stage: connect when there is neither grant nor
            // connection, choose a Page when only a grant exists, and sync, view and read actions
            // once connected.
            if (!hasGrant && !connected) row.Children.Add(Button(instagram ? "Connect via Facebook" : "Connect with Meta", ConnectMeta));
            else if (!connected) row.Children.Add(Button("Choose a Page", ChooseMetaPage));
            else
            {
                row.Children.Add(Button("Sync Meta", SyncMeta));
                row.Children.Add(Button("View data", () => ShowMetaData(platform)));
                if (!string.IsNullOrWhiteSpace(identity.InstagramId)) row.Children.Add(Button("Read scheduled posts", () => ReadStudioSchedule(platform), false, true));
                if (instagram) row.Children.Add(Button("Review scheduled copies", ReviewSavedInstagramCopies));
            }
            if (connected) row.Children.Add(Button("Check browser access", () => CheckStudioAccess(platform)));
            // For connected cards not using standalone Instagram, the detail text moves into the
            // body and its slot is filled by MetaPublishingStatus built from the row.
            if (connected && !dedicatedInstagram) { body.Children.Add(publishing); publishing = MetaPublishingStatus(row); }
            // Styles only the buttons added so far. The cast needs every child of row to be a
            // Button, and the disconnect button added later keeps its default look.
            foreach (Button b in row.Children) { b.FontSize = 12; b.Padding = new Thickness(10, 10, 10, 10); }
            if (connected)
            {
                // Shows when the snapshot was read, falling back to when the identity was observed
                // if no snapshot exists.
                var checkedUtc = snapshot == null ? identity.ObservedUtc : snapshot.ObservedUtc;
                var checkedText = Text("Checked " + checkedUtc.ToLocalTime().ToString("g"), AccountBodySize, Muted, false);
                checkedText.Margin = new Thickness(0, 6, 0, 0);
                body.Children.Add(checkedText);
            }
            var support = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
            {
                var service = Button("Service setup", ConfigureMeta, false);
                service.FontSize = AccountBodySize;
                service.Padding = new Thickness(0, 3, 8, 3);
                service.BorderThickness = new Thickness(0);
                service.Background = Brushes.Transparent;
                // The setup button is built every time but is shown only when
                // DeveloperConnectionSetup is on.
                if (DeveloperConnectionSetup) support.Children.Add(service);
            }
            if (connected)
            {
                // With standalone Instagram, changing the account reconnects Instagram instead of
                // opening the Page chooser.
                var change = Button(dedicatedInstagram ? "Change Instagram account" : "Change Page", dedicatedInstagram ? ConnectInstagram : ChooseMetaPage, false);
                change.FontSize = AccountBodySize;
                change.Padding = new Thickness(6, 3, 6, 3);
                change.BorderThickness = new Thickness(0);
                change.Background = Brushes.Transparent;
                support.Children.Add(change);
            }
            if (batches.Count > 0)
            {
                var schedule = Button("View schedule", () => OpenImportedPlatform(platform), false);
                schedule.FontSize = AccountBodySize;
                schedule.Padding = new Thickness(6, 3, 6, 3);
                schedule.BorderThickness = new Thickness(0);
                schedule.Background = Brushes.Transparent;
                support.Children.Add(schedule);
            }
            // Disconnect appears as soon as a grant exists, even before a Page is chosen, and
            // targets whichever connection type is in use.
            if (hasGrant || connected) row.Children.Add(Button(dedicatedInstagram ? "Disconnect Instagram API" : "Disconnect Meta API", dedicatedInstagram ? DisconnectStandaloneInstagram : DisconnectMeta));
            if (instagram)
            {
                if (connected)
                {
                    support.Children.Add(Button("Schedule Instagram videos", () => OpenInstagramScheduling()));
                    support.Children.Add(Button("View app jobs", ShowInstagramJobs));
                }
            }
            if (support.Children.Count > 0) body.Children.Add(support);
            // The primary action follows the same rules. Instagram goes to the Page chooser only
            // when connected through a Page. Facebook goes to the chooser whenever a grant exists
            // and to ConnectMeta otherwise.
            var primary = instagram ? Button(connected ? "Change Instagram account" : "Connect Instagram", connected && !dedicatedInstagram ? ChooseMetaPage : ConnectInstagram, true)
                : Button(connected ? "Change Facebook Page" : "Connect Facebook", hasGrant ? ChooseMetaPage : ConnectMeta, true);
            return CompactAccountCard(title, statusText, publishing, row, body, primary);
        }

        /// <summary>
        /// Blocked in demo mode. Fields are prefilled from the current config, and each is empty
        /// when there is none.
        /// </summary>
        private void ConfigureMeta()
        {
            if (demo) { UiNotice.Show(this, "Live service setup is disabled in demonstration mode.", "Demonstration mode"); return; }
            var current = MetaConfig();
            var w = Dialog("Meta connection service", 650, 620); var p = new StackPanel { Margin = new Thickness(20) };
            w.Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            p.Children.Add(Text("Set up your Meta connection", 16, Ink, true));
            p.Children.Add(Text("Use the connection service approved for your organization. It handles Meta’s normal-browser sign-in. The service URL and app details are specific to this workspace; no test service is preconfigured.", 13, Muted, false));
            p.Children.Add(new Border { Height = 18 }); p.Children.Add(Text("HTTPS connection service URL", 12, Ink, true));
            var origin = Input(current == null ? "" : current.BaseUrl); origin.ToolTip = "Service origin only, for example https://connections.yourcompany.com/"; p.Children.Add(origin);
            p.Children.Add(Text("Meta app ID", 12, Ink, true)); var appId = Input(current == null ? "" : current.AppId); p.Children.Add(appId);
            p.Children.Add(Text("Graph API version", 12, Ink, true)); var version = Input(current == null ? "" : current.GraphVersion); version.ToolTip = "An explicitly supported version such as v26.0"; p.Children.Add(version);
            p.Children.Add(Text("App secrets belong on the server. Never paste an app secret, access token, or platform password into these fields.", 12, Muted, false));
            var checkStatus = Text("Service availability has not been checked.", 12, Muted, false); checkStatus.Margin = new Thickness(0, 15, 0, 10); p.Children.Add(checkStatus);
            // The delegate reads the trimmed field values at click time, so Check and Save always
            // use the current text.
            Func<MetaBrokerConfig> config = () => new MetaBrokerConfig { BaseUrl = origin.Text.Trim(), AppId = appId.Text.Trim(), GraphVersion = version.Text.Trim() };
            var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(Button("Cancel", w.Close));
            // Checking only updates checkStatus and does not save anything.
            row.Children.Add(Button("Check service", () => CheckMetaService(config(), checkStatus)));
            // If ValidateConfiguration throws, nothing is saved. After saving, the cached client
            // and key are cleared so the next MetaClient call builds a new one, and the shell is
            // rebuilt.
            row.Children.Add(Button("Save setup", () => { var c = config(); MetaConnectionClient.ValidateConfiguration(c); MetaConnectionSettings.SaveConfig(Wid, c); metaClient = null; metaClientKey = null; w.Close(); BuildShell(); Notify("Meta service setup saved. No account is connected until consent and Page verification complete."); }, true));
            p.Children.Add(row); w.ShowDialog();
        }
}
