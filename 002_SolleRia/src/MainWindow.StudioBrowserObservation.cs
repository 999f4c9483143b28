/*
 * Turns page data read from TikTok Studio and YouTube Studio in the browser into checked schedule
 * records, and shows what was captured in a dialog. TikTokInspection checks a TikTok result
 * dictionary field by field and builds a NativeScheduleBatch that is never marked complete;
 * TikTokUiChecks runs it against built-in fixtures. The YouTube helpers load a stored browser
 * observation or connected-account data, falling back to in-memory demo fixtures when demo is set
 * and recording load failures in accountLoadError. ConfigureYouTube collects Google Desktop OAuth
 * client credentials before ConnectYouTube runs. The smoke methods fill the demo fields that the
 * display methods read, so they must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        static NativeScheduleBatch TikTokInspection(string workspace, Dictionary<string, object> data)
        {
            var account = InspectionText(data, "accountId");
            var profile = InspectionText(data, "profileUrl");
            object supportedValue, completeValue, itemsValue;
            if (data == null || !data.TryGetValue("supported", out supportedValue) || !(supportedValue is bool) || !(bool)supportedValue ||
                InspectionText(data, "platform") != "TikTok" || !data.TryGetValue("complete", out completeValue) || !(completeValue is bool) ||
                (InspectionText(data, "scope") != "current-visible-page" && InspectionText(data, "scope") != "bounded-native-posts-scan") ||
                InspectionText(data, "provenance") != "browser-visible" || !Regex.IsMatch(account ?? "", "^[A-Za-z0-9._]{2,24}$") ||
                !Uri.TryCreate(profile, UriKind.Absolute, out Uri profileUri) || profileUri.Scheme != Uri.UriSchemeHttps || profileUri.Host != "www.tiktok.com" || !profileUri.IsDefaultPort ||
                profileUri.UserInfo != "" || profileUri.Query != "" || profileUri.Fragment != "" ||
                !string.Equals(profileUri.AbsolutePath.TrimEnd('/'), "/@" + account, StringComparison.OrdinalIgnoreCase) ||
                !data.TryGetValue("items", out itemsValue) || !(itemsValue is IEnumerable) || itemsValue is string)
                throw new ArgumentException("The browser did not provide a valid partial TikTok Studio observation.");
            // Complete is fixed to false whatever the browser reports; the "complete" flag is only
            // type-checked. Only the bounded native-posts scan sets ScannedTikTokQueue, which is a
            // precondition for verified display times below.
            var batch = new NativeScheduleBatch {
                WorkspaceId = workspace, Platform = "TikTok", AccountId = account.ToLowerInvariant(), AccountName = "@" + account,
                ScannedTikTokQueue = InspectionText(data, "scope") == "bounded-native-posts-scan",
                ObservedUtc = InspectionUtc(InspectionText(data, "observedUtc")), Provenance = "browser-visible", Complete = false };
            foreach (object rowValue in (IEnumerable)itemsValue)
            {
                // The count is checked before each add, so at most 2000 rows are kept; a 2001st
                // row rejects the whole result rather than truncating it.
                if (batch.Items.Count >= 2000) throw new ArgumentException("The browser returned more rows than the native-queue scan limit.");
                var row = rowValue as Dictionary<string, object>;
                if (row == null) throw new ArgumentException("A TikTok observation row was invalid.");
                var remote = InspectionText(row, "remoteId");
                var observationKey = InspectionText(row, "observationKey");
                var url = InspectionText(row, "url");
                // A row with a platform ID must link to exactly /@account/video/<id> on the same
                // strict host, so a row from another profile is rejected. A row without one must
                // carry an observation key instead.
                if (!String.IsNullOrWhiteSpace(remote))
                {
                    // The ID must be 10 to 30 digits. The path comparison is case-insensitive,
                    // matching the profile check above.
                    if (!Regex.IsMatch(remote, "^[0-9]{10,30}$") || !Uri.TryCreate(url, UriKind.Absolute, out Uri rowUri) ||
                        rowUri.Scheme != Uri.UriSchemeHttps || rowUri.Host != "www.tiktok.com" || !rowUri.IsDefaultPort ||
                        rowUri.UserInfo != "" || rowUri.Query != "" || rowUri.Fragment != "" ||
                        !string.Equals(rowUri.AbsolutePath.TrimEnd('/'), "/@" + account + "/video/" + remote, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("A TikTok row did not match its observed account and platform video ID.");
                }
                else if (String.IsNullOrWhiteSpace(observationKey))
                    throw new ArgumentException("A TikTok browser row lacked a stable observation key.");
                var status = InspectionText(row, "status");
                // Any status outside the four known values, including a missing one, is stored as
                // Unknown rather than rejected.
                if (!new[] { "Scheduled", "Published", "Cancelled", "Unknown" }.Contains(status)) status = "Unknown";
                // The self-checks below expect only ISO text with an explicit offset to yield a
                // UTC value. Localized text such as "Nov 2, 7:00 AM" gives no value.
                var scheduled = ExplicitInspectionTarget(InspectionText(row, "scheduledUtc"));
                var evidence = InspectionText(row, "timeEvidence");
                // A display time counts as verified only when all of these hold: a queue scan, a
                // platform ID, Scheduled status, an explicit UTC time, detailVerified exactly
                // true, no studioDateConflict set to true, and one of two accepted evidence
                // values. Any other combination leaves it false.
                bool verified = batch.ScannedTikTokQueue && !String.IsNullOrEmpty(remote) && status == "Scheduled" && scheduled.HasValue &&
                    row.TryGetValue("detailVerified", out var detailVerified) && Equals(detailVerified, true) &&
                    (!row.TryGetValue("studioDateConflict", out var studioConflict) || !Equals(studioConflict, true)) &&
                    (evidence == "exact-video-detail-and-native-row" || evidence == "exact-video-detail-and-verified-native-zone");
                // Blank IDs and keys become null, and SourceIdentityKind records which identity
                // the row relies on. Text fields pass through VisibleText with per-field lengths
                // (300, 1000, 500).
                batch.Items.Add(new NativeScheduledItem { DisplayTimeVerified = verified,
                    RemoteId = String.IsNullOrWhiteSpace(remote) ? null : remote,
                    ObservationKey = String.IsNullOrWhiteSpace(observationKey) ? null : VisibleText(observationKey, 300),
                    SourceIdentityKind = String.IsNullOrWhiteSpace(remote) ? "browser-observation" : "platform-id",
                    Title = VisibleText(InspectionText(row, "title"), 1000), Status = status, ScheduledUtc = scheduled,
                    ObservedDateText = VisibleText(InspectionText(row, "observedDateText"), 500),
                    ObservedUtc = InspectionUtc(InspectionText(row, "observedUtc")), Provenance = "browser-visible" });
            }
            // Coverage reasons are optional, but once present every entry must be a string; a
            // non-string entry fails the whole result.
            if (data.TryGetValue("completenessReasons", out var reasons) && reasons is IEnumerable && !(reasons is string))
                foreach (object reason in (IEnumerable)reasons)
                {
                    if (!(reason is string)) throw new ArgumentException("Invalid coverage diagnostic.");
                    batch.CoverageReasons.Add(VisibleText((string)reason, 1000));
                }
            // Final repository validation runs on the assembled batch, so its exceptions also
            // reach the caller before anything is returned.
            NativeScheduleObservationRepository.Validate(batch);
            return batch;
        }

        /// <summary>
        /// TikTok and YouTube page choice and reading share the platform-parameterized helpers;
        /// these wrappers only fix the platform name.
        /// </summary>
        Dictionary<string, object> ChooseTikTokPage(List<Dictionary<string, object>> pages)
        {
            return ChooseBrowserReaderPage("TikTok", pages);
        }

        void ReadBrowserTikTok()
        {
            ReadStudioSchedule("TikTok");
        }

        /// <summary>
        /// In demo mode this returns the fixture from BrowserObservationForSmoke, which may be
        /// null. A load failure is recorded in accountLoadError and gives null, which
        /// ShowBrowserObservation treats as "no observation yet". Unlike ConnectedIdentity, it does
        /// not clear accountLoadError first.
        /// </summary>
        BrowserObservation BrowserObservation()
        {
            if (demo) return demoBrowserObservation;
            try { return BrowserObservationStore.Load(Wid, "YouTube"); }
            catch (Exception e) { accountLoadError = e.Message; return null; }
        }

        /// <summary>
        /// Keeps pages whose pageId parses as a GUID and whose URL is https studio.youtube.com on
        /// the default port, with no user info and a path starting /channel/UC plus exactly 22 ID
        /// characters. Example: /channel/UC + 22 characters + /videos passes.
        /// </summary>
        static List<Dictionary<string, object>> StudioChannelPages(IEnumerable<Dictionary<string, object>> pages)
        {
            return pages.Where(p => {
                object url, pageId;
                return p.TryGetValue("url", out url) && p.TryGetValue("pageId", out pageId) && Guid.TryParse(Convert.ToString(pageId), out Guid _) && Uri.TryCreate(Convert.ToString(url), UriKind.Absolute, out Uri u) &&
                    u.Scheme == "https" && u.Host.Equals("studio.youtube.com", StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort && u.UserInfo == "" &&
                    Regex.IsMatch(u.AbsolutePath, "^/channel/UC[A-Za-z0-9_-]{22}(/|$)");
            }).OrderByDescending(p => Convert.ToString(p["url"]).Contains("/videos")).ToList();
        }

        Dictionary<string, object> ChooseStudioPage(List<Dictionary<string, object>> pages)
        {
            return ChooseBrowserReaderPage("YouTube", pages);
        }

        void ReadBrowserYouTube()
        {
            ReadStudioSchedule("YouTube");
        }

        /// <summary>
        /// Throws outside demo mode so the fixture never replaces stored data. It then opens the
        /// Accounts page in browser-observation view.
        /// </summary>
        public void BrowserObservationForSmoke()
        {
            if (!demo) throw new InvalidOperationException("Use unsaved demonstration mode for UI fixtures.");
            demoBrowserObservation = new BrowserObservation { ChannelId = "UCabcdefghijklmnopqrstuv", DisplayName = "Example channel (UI fixture)", ObservedUtc = DateTime.UtcNow,
                Rows = new List<BrowserObservedVideo> { new BrowserObservedVideo { RemoteId = "abcDEF01234", Title = "Example visible scheduled row — UI fixture", Status = "Scheduled", ObservedScheduledDateText = "Nov 4, 2026" }, new BrowserObservedVideo { RemoteId = "defGHI56789", Title = "Example visible public row — UI fixture", Status = "Public" } } };
            accountsBrowser = true; ShowPage("Accounts");
        }

        /// <summary>
        /// The idle-priority action is queued before ShowBrowserObservation because ShowDialog
        /// blocks. The action then runs inside the modal dialog's message loop, once layout is
        /// done.
        /// </summary>
        public void SmokeBrowserObservationDialog()
        {
            if (!demo || demoBrowserObservation == null) throw new InvalidOperationException("Use --smoke-browser-observation for this isolated UI check.");
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // The dialog is taken to be the first open window other than this one. If none
                // exists, for example because no observation was available, the main window just
                // closes.
                var dialog = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => !ReferenceEquals(window, this));
                if (dialog == null) { Close(); return; }
                dialog.UpdateLayout();
                // At 96 DPI the bitmap's pixel size equals the dialog's size in device-independent
                // units.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(dialog);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                // The PNG goes to the application directory and is named after the main window's
                // size, not the dialog's, so runs at different window sizes give separate files.
                using (var stream = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-browser-observation-" + (int)Width + "x" + (int)Height + ".png"))) encoder.Save(stream);
                dialog.Close(); Close();
            }));
            ShowBrowserObservation();
        }

        /// <summary>
        /// Three grid rows: an auto-height header, a scrolling list that takes the remaining space,
        /// and an auto-height Close button.
        /// </summary>
        void ShowBrowserObservation()
        {
            var observation = BrowserObservation();
            if (observation == null) { UiNotice.Show(this, "Read your channel’s Content page first to capture visible rows.", "No browser observation yet"); return; }
            var dialog = Dialog("YouTube browser observation", 920, 670);
            var root = new Grid { Margin = new Thickness(20) }; root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialog.Content = root;
            root.Children.Add(Stack(Text(observation.DisplayName, 16, Ink, true), Text((demo ? "UI FIXTURE · " : "") + "Partial browser observation · " + observation.Rows.Count + " visible rows · " + observation.ObservedUtc.ToLocalTime().ToString("g"), 12, Muted), Text("Channel: " + observation.ChannelId, AccountBodySize, Muted), new Border { Height = 14 }, Text("Only the visible page was read. This is not API authorization or a complete inventory. Date text below does not establish an exact publish time, timezone, or confirmed calendar slot.", 13, Muted)));
            var panel = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
            foreach (var row in observation.Rows)
            {
                // Missing status or date text gets an explicit placeholder. Shown date text is
                // always paired with a note that the exact publish time is unknown.
                var item = Stack(Text(row.Title, 14, Ink, true), Text(row.Status ?? "Status not visible", 12, Muted), Text(String.IsNullOrWhiteSpace(row.ObservedScheduledDateText) ? "No schedule date text visible." : "Date shown: " + row.ObservedScheduledDateText + " · Exact publish time unavailable.", 12, Muted), Text("Video ID: " + row.RemoteId, AccountBodySize, Muted));
                panel.Children.Add(new Border { Child = item, Padding = new Thickness(0, 12, 0, 12), BorderBrush = Hex("#DFE6EF"), BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            // An empty observation still opens the dialog, with guidance in place of rows.
            if (observation.Rows.Count == 0) panel.Children.Add(Text("No video rows were visible on the inspected page. Open the Content page and read it again.", 14, Muted));
            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Grid.SetRow(scroll, 1); root.Children.Add(scroll);
            var close = Button("Close", dialog.Close, false, true); close.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetRow(close, 2); root.Children.Add(close);
            dialog.ShowDialog();
        }

        /// <summary>
        /// accountLoadError is cleared before loading, so a successful load removes a message left
        /// by an earlier failure.
        /// </summary>
        AccountIdentity ConnectedIdentity()
        {
            if (demo) return demoAccount;
            try { accountLoadError = null; return AccountConnections.GetIdentity(Wid, "YouTube"); }
            catch (Exception e) { accountLoadError = e.Message; return null; }
        }

        /// <summary>
        /// On failure this returns an empty list rather than null, so callers can enumerate the
        /// result without checking; the error text is kept in accountLoadError.
        /// </summary>
        List<RemoteVideo> ConnectedVideos()
        {
            if (demo) return demoRemoteVideos;
            try { return AccountConnections.GetCachedYouTubeVideos(Wid); }
            catch (Exception e) { accountLoadError = e.Message; return new List<RemoteVideo>(); }
        }

        /// <summary>
        /// Outside demo mode this returns silently rather than throwing, unlike
        /// BrowserObservationForSmoke. It replaces the demo identity and videos, then rebuilds the
        /// shell so they are shown.
        /// </summary>
        public void AccountDemoForSmoke()
        {
            if (!demo) return;
            accountsBrowser = false;
            demoAccount = new AccountIdentity { WorkspaceId = Wid, Platform = "YouTube", SubscribersAvailable = true, ViewsAvailable = true, VideoCountAvailable = true, AccountId = "explicit-ui-fixture", DisplayName = "Example Creator (UI demo)", ChannelId = "not-a-real-channel", Subscribers = 142, Views = 2864, VideoCount = 2, LastSyncUtc = DateTime.UtcNow };
            // The first video has every statistic marked available and a past publish date. The
            // second leaves the flags unset and has a future PublishAtUtc, so both states appear.
            demoRemoteVideos = new List<RemoteVideo> { new RemoteVideo { ViewsAvailable=true, LikesAvailable=true, CommentsAvailable=true, Id="demo-1",Title="Example published video — UI fixture",PrivacyStatus="public",UploadStatus="processed",Views=1642,Likes=76,Comments=8,PublishedAtUtc=DateTime.UtcNow.AddDays(-2),VerifiedUtc=DateTime.UtcNow },
                new RemoteVideo { Id="demo-2",Title="Example upcoming video — UI fixture",PrivacyStatus="private",UploadStatus="processed",PublishAtUtc=DateTime.UtcNow.AddDays(2),VerifiedUtc=DateTime.UtcNow } };
            BuildShell();
        }

        /// <summary>
        /// Needs AccountDemoForSmoke first. It changes the shared demo objects in place, so later
        /// rebuilds in the same session also show the unavailable state.
        /// </summary>
        public void UnavailableAccountForSmoke()
        {
            if (!demo || demoAccount == null) return;
            demoAccount.SubscribersAvailable = false; demoAccount.SubscriberCountHidden = true; demoAccount.ViewsAvailable = false; demoAccount.VideoCountAvailable = false;
            foreach (var video in demoRemoteVideos) { video.ViewsAvailable = false; video.LikesAvailable = false; video.CommentsAvailable = false; }
            BuildShell();
        }

        /// <summary>
        /// Only the presence of this marker file in the application directory is checked; its
        /// contents are not read.
        /// </summary>
        bool DeveloperConnectionSetup
        {
            get { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".development-workspace")); }
        }

        /// <summary>
        /// The order matters. Demo mode refuses first. A client config resolved from this or other
        /// workspaces connects directly without a dialog. Without the marker file, only a notice is
        /// shown. Only then is the manual credential dialog built.
        /// </summary>
        void ConfigureYouTube()
        {
            if (demo) { UiNotice.Show(this, "Live account setup is disabled in demonstration mode. Open your own workspace to connect YouTube.", "Demonstration mode"); return; }
            var preconfigured = AccountConnections.ResolveGoogleConfig(Wid, state.Workspaces.Select(workspace => workspace.Id));
            if (preconfigured != null) { ConnectYouTube(preconfigured); return; }
            if (!DeveloperConnectionSetup)
            {
                UiNotice.Show(this, "YouTube sign-in is unavailable in this Midnight build. Update Midnight or contact support.", "YouTube sign-in");
                return;
            }
            var dialog = Dialog("Connect YouTube", 650, 660);
            var panel = new StackPanel { Margin = new Thickness(20) }; var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; dialog.Content = scroller;
            panel.Children.Add(Text("Connect your YouTube channel", 16, Ink, true));
            panel.Children.Add(Text("Google opens in your normal system browser to choose a channel and approve read-only access. M&M can retrieve your channel, videos, and public statistics. This supported consent flow does not use an automated sign-in browser and does not allow uploading or changing videos.", 13, Muted));
            panel.Children.Add(new Border { Height = 20 });
            panel.Children.Add(Text("Desktop app credentials", 15, Ink, true));
            panel.Children.Add(Text("Import your Google Desktop OAuth client file. Its project must have YouTube Data API v3 enabled and allow your Google account. Credentials and tokens are encrypted for this Windows user.", 13, Muted));
            var client = Input(""); client.ToolTip="Google Desktop OAuth client ID";
            var secret = new PasswordBox { Padding = new Thickness(9), Margin = new Thickness(0, 6, 0, 18), BorderBrush = Hex("#CCD5E0"), BorderThickness = new Thickness(1) };
            // A saved config pre-fills both fields, so the Continue button is enabled as soon as
            // updateEnabled runs below.
            var existing = AccountConnections.GetGoogleConfig(Wid); if (existing != null) { client.Text = existing.ClientId; secret.Password = existing.ClientSecret; }
            var googleStatus = Text(existing == null ? "No desktop client configured." : "Saved desktop client is ready.", 12, Muted);
            panel.Children.Add(new Border { Height=13 }); panel.Children.Add(Button("Import credentials JSON", () => {
                var picker = new Microsoft.Win32.OpenFileDialog { Title = "Import Google Desktop OAuth credentials", Filter = "Google OAuth credentials|*.json" };
                if (picker.ShowDialog(dialog) != true) return;
                // Files over 1 MiB are rejected before any text is read.
                if (new FileInfo(picker.FileName).Length > 1048576) throw new ArgumentException("Choose the small Google OAuth client JSON file.");
                var imported = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(picker.FileName)) as Dictionary<string, object>;
                // Only files with a top-level "installed" object that holds both client_id and
                // client_secret are accepted. Other layouts throw with a message naming the
                // expected client type.
                if (imported == null || !imported.TryGetValue("installed", out var installedValue)) throw new ArgumentException("This is not a Google Desktop OAuth client file. Choose a Desktop app client, not a Web application client.");
                var installed = installedValue as Dictionary<string, object>;
                if (installed == null || !installed.TryGetValue("client_id", out var idValue) || !installed.TryGetValue("client_secret", out var secretValue)) throw new ArgumentException("The client file is missing required credentials.");
                // Setting the text fields fires their change handlers, which re-enables Continue.
                client.Text = Convert.ToString(idValue); secret.Password = Convert.ToString(secretValue); googleStatus.Text = "Desktop client imported. Continue to Google to choose your channel.";
            }, false, false));
            panel.Children.Add(googleStatus);
            var advanced = Stack(Text("Client ID",12,Ink,true), client, Text("Client secret",12,Ink,true), secret);
            panel.Children.Add(new Expander { Header="Advanced: enter credentials manually", Content=advanced, Margin=new Thickness(0,18,0,18) });
            panel.Children.Add(Text("You can cancel in the browser or in M&M. No access is connected until Google returns a valid channel identity.", 12, Muted));
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            actions.Children.Add(Button("Cancel", dialog.Close, false, false));
            // Validation runs before the dialog closes, so an invalid client throws while the
            // dialog is still open. ConnectYouTube starts only after it closes.
            var proceed = Button("Continue to Google", () => { var config = new GoogleOAuthConfig { ClientId = client.Text.Trim(), ClientSecret = secret.Password.Trim() }; ValidateGoogleClient(config); dialog.Close(); ConnectYouTube(config); }, true, false);
            actions.Children.Add(proceed);
            // Continue is enabled only when both fields are non-blank. The handler is called once
            // at setup so the initial state matches any pre-filled values.
            Action updateEnabled = () => proceed.IsEnabled = !String.IsNullOrWhiteSpace(client.Text) && !String.IsNullOrWhiteSpace(secret.Password);
            client.TextChanged += (s, e) => updateEnabled(); secret.PasswordChanged += (s, e) => updateEnabled(); updateEnabled();
            panel.Children.Add(actions);
            dialog.ShowDialog();
        }

        /// <summary>
        /// The client ID must end with ".apps.googleusercontent.com", compared case-insensitively.
        /// The secret only has to be non-blank.
        /// </summary>
        static void ValidateGoogleClient(GoogleOAuthConfig config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.ClientId) || !config.ClientId.EndsWith(".apps.googleusercontent.com", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Import a valid Google Desktop OAuth client file.");
            if (string.IsNullOrWhiteSpace(config.ClientSecret)) throw new ArgumentException("The Google Desktop OAuth client secret is required.");
        }

        /// <summary>
        /// The caller owns the token source and the work it cancels. After the first click the
        /// button is disabled and relabeled, so Cancel is requested once.
        /// </summary>
        Button CancellationButton(string label, System.Threading.CancellationTokenSource cancellation)
        {
            var button = new Button { Content=label, Style=RoundedButton(VerticalAlignment.Center), Padding=new Thickness(16,AccountBodySize,16,AccountBodySize), Background=AppearancePreferences.Brush("Surface"), Foreground=Ink, BorderBrush=Hex("#CCD5E0"), BorderThickness=new Thickness(1), HorizontalAlignment=HorizontalAlignment.Left };
            button.Click += (_, __) => { cancellation.Cancel(); button.IsEnabled=false; button.Content="Cancelling…"; };
            return button;
        }

        /// <summary>
        /// queueRow is stored by reference inside inspection, so each later edit to it changes what
        /// the next TikTokInspection call sees. Any failed expectation throws
        /// InvalidOperationException; success returns the summary text.
        /// </summary>
        string TikTokUiChecks()
        {
            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var queueRow = new Dictionary<string, object> { { "remoteId", "1234567890123456789" }, { "title", "Visible schedule fixture" }, { "status", "Scheduled" }, { "observedDateText", "Nov 2, 7:00 AM" }, { "scheduledUtc", null }, { "observedUtc", now }, { "url", "https://www.tiktok.com/@fixture_creator/video/1234567890123456789" } };
            var anonymous = new Dictionary<string, object> { { "observationKey", "row-fixture-a" }, { "title", "Anonymous visible fixture" }, { "status", "Scheduled" }, { "observedDateText", "Nov 3" }, { "observedUtc", now } };
            var inspection = new Dictionary<string, object> { { "supported", true }, { "platform", "TikTok" }, { "accountId", "fixture_creator" }, { "profileUrl", "https://www.tiktok.com/@fixture_creator" }, { "observedUtc", now }, { "provenance", "browser-visible" }, { "complete", false }, { "scope", "current-visible-page" }, { "items", new object[] { queueRow, anonymous } } };
            var batch = TikTokInspection(Wid, inspection);
            // The first pass has no explicit time and one keyed row without an ID. The batch must
            // stay incomplete, the first item must have no UTC value, and the second must keep a
            // null RemoteId with the browser-observation identity kind.
            if (batch.Complete || batch.Items.Count != 2 || batch.Items[0].ScheduledUtc.HasValue || batch.Items[1].RemoteId != null || batch.Items[1].SourceIdentityKind != "browser-observation")
                throw new InvalidOperationException("TikTok dates and anonymous observations must not invent UTC slots or platform IDs.");
            queueRow["scheduledUtc"] = "2026-11-02T07:00:00-05:00";
            // Example: 07:00 at offset -05:00 adds five hours, giving 12:00 UTC on 2 November.
            if (TikTokInspection(Wid, inspection).Items[0].ScheduledUtc != new DateTime(2026, 11, 2, 12, 0, 0, DateTimeKind.Utc))
                throw new InvalidOperationException("Only explicit ISO offsets may establish TikTok UTC targets.");
            queueRow["scheduledUtc"] = "Nov 2, 7:00 AM";
            if (TikTokInspection(Wid, inspection).Items[0].ScheduledUtc.HasValue)
                throw new InvalidOperationException("TikTok localized date text must remain unplaced.");
            // The video URL now names a different account than the profile, so the per-row path
            // check must throw.
            queueRow["url"] = "https://www.tiktok.com/@other_creator/video/1234567890123456789";
            bool mismatchRejected = false;
            try { TikTokInspection(Wid, inspection); }
            catch (ArgumentException) { mismatchRejected = true; }
            if (!mismatchRejected) throw new InvalidOperationException("TikTok inspection must reject mismatched account rows.");
            var studioPages = new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "pageId", Guid.NewGuid().ToString() }, { "url", "https://www.tiktok.com/tiktokstudio/content" } },
                new Dictionary<string, object> { { "pageId", Guid.NewGuid().ToString() }, { "url", "https://www.tiktok.com/login" } },
                new Dictionary<string, object> { { "pageId", Guid.NewGuid().ToString() }, { "url", "https://www.tiktok.com.evil.test/tiktokstudio/content" } }
            };
            // Of the three pages, only the Studio content path on the real host should pass. The
            // login path and the look-alike host ending in .evil.test must be excluded.
            if (TikTokStudioPages(studioPages).Count != 1) throw new InvalidOperationException("TikTok reading must select only owned Studio paths.");
            // demoNativeSchedules is shared state. It is copied here and restored in finally so
            // the check leaves the demo schedule list as it was, even if it fails.
            var originalNative = demoNativeSchedules.ToList();
            try
            {
                // The batch now holds one row with a platform ID and two anonymous rows with
                // different observation keys. The import must give three TikTok entries, two of
                // them with blank Id, instead of merging the anonymous rows.
                batch.Items[0].ScheduledUtc = null;
                batch.Items.Add(new NativeScheduledItem { ObservationKey = "row-fixture-b", SourceIdentityKind = "browser-observation", Title = "Second anonymous fixture", Status = "Scheduled", ObservedDateText = "Nov 4", ObservedUtc = DateTime.UtcNow, Provenance = "browser-visible" });
                demoNativeSchedules.Clear(); demoNativeSchedules.Add(batch);
                var imported = ImportedSchedules().Where(p => p.Platform == "TikTok").ToList();
                if (imported.Count != 3 || imported.Count(p => String.IsNullOrWhiteSpace(p.Id)) != 2)
                    throw new InvalidOperationException("Anonymous native rows must deduplicate by observation key, never collapse into one fake platform ID.");
            }
            finally { demoNativeSchedules.Clear(); demoNativeSchedules.AddRange(originalNative); }
            return "TikTok strict visible-row parsing, account matching, explicit-offset-only UTC and anonymous observation keys passed";
        }
    }
}
