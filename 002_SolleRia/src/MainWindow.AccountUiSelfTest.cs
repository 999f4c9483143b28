/*
 * Runs an in-process check of account-related UI rules, and also holds the YouTube disconnect
 * action, a screenshot smoke run and the read-only channel library dialog. AccountUiSelfTest marks
 * the window busy, then drives cancel buttons, credential validation, close-save handling, remote
 * schedule projection, calendar focus, link and thumbnail filters, and the Meta and unified-import
 * views against demo fixtures. It throws InvalidOperationException at the first broken rule and
 * returns a PASS summary otherwise. Each fixture block saves the demo fields and state it touches
 * and restores them in a finally, and several blocks compare serialized state.Posts before and
 * after to prove local plans were left unchanged. ShowYouTubeLibrary builds a modal dialog whose
 * list is rebuilt by one render closure on every search or filter change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the PASS report string when every check passes; a failed check escapes as an
        /// exception, and the outer finally restores busy to its prior value in every case.
        /// </summary>
        public string AccountUiSelfTest()
        {
            // busy is forced true so the cancel buttons are tested in the same condition as a
            // running operation; the earlier value is kept so a caller that was already busy stays
            // busy afterwards.
            var wasBusy = busy; busy = true;
            try
            {
                // Both labels go through the same CancellationButton factory; a simulated click
                // must request cancellation on the token and also disable the button, or the loop
                // throws.
                foreach (var label in new[] { "Cancel connection", "Cancel sync" })
                {
                    using (var cancel = new CancellationTokenSource())
                    {
                        var button = CancellationButton(label, cancel);
                        // RaiseEvent fires the Click routed event directly, so no real mouse input
                        // or layout pass is needed.
                        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        if (!cancel.IsCancellationRequested || button.IsEnabled)
                            throw new InvalidOperationException("Cancellation must work while the app is busy.");
                    }
                }
                // Counts rejected configs: an empty config, a client ID of "invalid", and a blank
                // secret; each must raise ArgumentException for the count to reach 3.
                var invalid = 0;
                foreach (var bad in new[] { new GoogleOAuthConfig(),
                    new GoogleOAuthConfig { ClientId = "invalid", ClientSecret = "test" },
                    new GoogleOAuthConfig { ClientId = "test.apps.googleusercontent.com", ClientSecret = "" } })
                {
                    try { ValidateGoogleClient(bad); } catch (ArgumentException) { invalid++; }
                }
                if (invalid != 3) throw new InvalidOperationException("Staged client validation failed.");
                // A well-formed ID and secret pair must pass; any exception here propagates out of
                // the self-test, and the secret is only a fixture string.
                ValidateGoogleClient(new GoogleOAuthConfig
                {
                    ClientId = "test.apps.googleusercontent.com", ClientSecret = "offline-ui-fixture"
                });
                // TryCloseSave receives a save action and a prompt callback. In this case save
                // throws and the prompt answers false, so the call must return false, call save
                // exactly once, and show the prompt.
                var closeAttempts = 0; var prompted = false;
                if (TryCloseSave(() => { closeAttempts++; throw new InvalidOperationException("offline fixture"); },
                    _ => { prompted = true; return false; }) || closeAttempts != 1 || !prompted)
                    throw new InvalidOperationException("A failed close save must keep the window open by default without retrying.");
                // Here the prompt answers true, modelling an explicit exit without saving, so
                // TryCloseSave must return true even though save failed.
                if (!TryCloseSave(() => throw new InvalidOperationException("Workspace changed."), _ => true))
                    throw new InvalidOperationException("Explicit exit without saving must remain available.");
                // JSON snapshot of local posts taken before the demo account is installed; it is
                // compared at the end of the block to prove the remote projection did not write
                // into state.Posts.
                var postsBefore = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts);
                // The demo remote videos and account are replaced by AccountDemoForSmoke and
                // restored in the finally, so later checks and the live session see the original
                // values.
                var oldRemote = demoRemoteVideos; var oldAccount = demoAccount; try
                {
                    AccountDemoForSmoke();
                    // The smoke fixture must yield exactly one YouTube plan for the current
                    // workspace, holding one reservation whose DateTime kind is Utc.
                    var plans = ScheduleSnapshots(Wid);
                    if (plans.Count != 1 || plans[0].Platform != "YouTube" || plans[0].WorkspaceId != Wid ||
                        plans[0].Reservations.Count != 1 ||
                        plans[0].Reservations[0].Utc.Kind != DateTimeKind.Utc)
                        throw new InvalidOperationException("UI planning snapshots must carry the connected YouTube reservation in UTC.");
                    // With no local posts and no stored view choice, showing Calendar must switch
                    // to the remote view; storing false for this workspace must then keep the
                    // local view. Any existing choice is remembered so it can be put back.
                    var realPosts = state.Posts; var oldCalendarRemote = calendarRemote;
                    var hadChoice = calendarViewChoices.TryGetValue(Wid, out var oldChoice);
                    var userChoice = hadChoice && oldChoice;
                    try
                    {
                        state.Posts = new List<ScheduledPost>();
                        calendarViewChoices.Remove(Wid);
                        ShowPage("Calendar");
                        if (!calendarRemote) throw new InvalidOperationException("Connected remote schedules should be the default when no local plans exist.");
                        calendarViewChoices[Wid] = false;
                        ShowPage("Calendar");
                        if (calendarRemote) throw new InvalidOperationException("An explicit local calendar choice must be retained.");
                    }
                    finally
                    {
                        // Restores posts, the remote flag and the stored choice; if no choice
                        // existed beforehand the key is removed rather than left set to false.
                        state.Posts = realPosts; calendarRemote = oldCalendarRemote;
                        if (hadChoice) calendarViewChoices[Wid] = userChoice; else calendarViewChoices.Remove(Wid);
                    }
                    // RemoteSchedule must return the single connected YouTube item flagged
                    // ReadOnly.
                    var remote = RemoteSchedule();
                    if (remote.Count != 1 || !remote[0].ReadOnly || remote[0].Platform != "YouTube")
                        throw new InvalidOperationException("Remote schedules need distinct read-only provenance.");
                    var scheduled = remote[0]; var oldWeek = week;
                    // remoteFocusDone records workspaces whose first remote focus already
                    // happened; the entry is cleared so FocusInitialRemoteWeek behaves as on a
                    // first render.
                    var hadDone = remoteFocusDone.Contains(Wid);
                    try
                    {
                        remoteFocusDone.Remove(Wid);
                        // Example: if the item falls in the week starting Monday M, week is set to
                        // M minus 7 days; the first focus call must move it to M. The second call,
                        // with the workspace now marked done, must leave M minus 7 in place.
                        var oldestWeek = StartOfWeek(RemoteLocal(scheduled));
                        week = oldestWeek.AddDays(-7);
                        FocusInitialRemoteWeek();
                        if (week != oldestWeek)
                            throw new InvalidOperationException("The first remote calendar must focus its upcoming schedule week.");
                        week = oldestWeek.AddDays(-7);
                        FocusInitialRemoteWeek();
                        if (week != oldestWeek.AddDays(-7))
                            throw new InvalidOperationException("Rerendering must not undo subsequent calendar navigation.");
                    }
                    finally { week = oldWeek; if (hadDone) remoteFocusDone.Add(Wid); else remoteFocusDone.Remove(Wid); }
                    // RemoteLocal must equal the UTC publish time converted into the workspace
                    // time zone from settings; SpecifyKind makes ConvertTimeFromUtc accept the
                    // value as UTC.
                    if (RemoteLocal(scheduled) != TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(scheduled.PublishAtUtc, DateTimeKind.Utc),
                        TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)))
                        throw new InvalidOperationException("Remote schedule workspace timezone conversion failed.");
                    // Marking the second demo video as missing from the last sync must surface as
                    // an unverified item with status "Needs attention" rather than removing it.
                    demoRemoteVideos[1].UnavailableOnLastSync = true;
                    if (!RemoteSchedule().Any(p => p.Status == "Needs attention" && !p.Verified))
                        throw new InvalidOperationException("Unconfirmed cached schedules must remain visible for attention.");
                    if (new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts) != postsBefore)
                        throw new InvalidOperationException("Remote schedule projection changed local plans.");
                }
                finally { demoRemoteVideos = oldRemote; demoAccount = oldAccount; }
                // Managed browser sign-in is expected to be refused for YouTube and for unknown
                // platform names, while allowed for Instagram, Facebook and TikTok.
                if (ManagedSignInAllowed("YouTube") || ManagedSignInAllowed("Unknown") ||
                    !ManagedSignInAllowed("Instagram") || !ManagedSignInAllowed("Facebook") || !ManagedSignInAllowed("TikTok"))
                    throw new InvalidOperationException("YouTube automated browser sign-in must stay blocked; supported Google consent is separate.");
                // Six candidate pages share one page ID. Only the first, an HTTPS
                // studio.youtube.com channel path, should pass StudioChannelPages; the others
                // cover a sign-in host, a non-channel path, a host with an extra suffix, plain
                // HTTP and a user-info prefix.
                var pageId = "a3f83e11-4a52-4c2b-a6f4-2b62bb184d23"; var pages = new List<Dictionary<string, object>>();
                foreach (var url in new[] { "https://studio.youtube.com/channel/UCabcdefghijklmnopqrstuv/videos",
                    "https://accounts.google.com/signin", "https://studio.youtube.com/auth",
                    "https://studio.youtube.com.evil.example/channel/UCabcdefghijklmnopqrstuv",
                    "http://studio.youtube.com/channel/UCabcdefghijklmnopqrstuv",
                    "https://name@studio.youtube.com/channel/UCabcdefghijklmnopqrstuv" })
                    pages.Add(new Dictionary<string, object> { ["pageId"] = pageId, ["url"] = url });
                if (StudioChannelPages(pages).Count != 1)
                    throw new InvalidOperationException("Only safe Studio channel pages may be inspected.");
                // Captures the browser observation, local posts and the demo account reference;
                // only the observation is restored in the finally, because the check requires the
                // other two to stay unchanged.
                var oldObservation = demoBrowserObservation; var planBeforeObservation = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts); var accountBeforeObservation = demoAccount;
                try
                {
                    BrowserObservationForSmoke();
                    // Reflection confirms BrowserObservedVideo has no PublishAtUtc property, so a
                    // browser row cannot carry a publish timestamp at all.
                    if (!demoBrowserObservation.Partial || demoBrowserObservation.Provenance != "current-visible-page" ||
                        typeof(BrowserObservedVideo).GetProperty("PublishAtUtc") != null)
                        throw new InvalidOperationException("Browser rows must remain partial observations without inferred timestamps.");
                    // The (object) cast makes this a reference comparison, so it fails if the
                    // account object was replaced, even by an equal one.
                    if (new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts) != planBeforeObservation || (object)demoAccount != accountBeforeObservation)
                        throw new InvalidOperationException("Browser observation changed local plans or API identity.");
                }
                finally { demoBrowserObservation = oldObservation; }
                // InitialRemoteWeek takes the current week start, the current time and upcoming
                // item times. Here the current time is a Sunday 22:00 and the only item is Monday
                // 07:00, so focus moves to that Monday's week.
                if (InitialRemoteWeek(new DateTime(2026, 10, 26), new DateTime(2026, 11, 1, 22, 0, 0), new[] {
                    new DateTime(2026, 11, 2, 7, 0, 0) }) != new DateTime(2026, 11, 2))
                    throw new InvalidOperationException("A Sunday view must focus Monday when upcoming schedules begin next week.");
                // Adding an item at 23:00 on the same Sunday puts an upcoming item inside the
                // current week, so the current week start must be returned unchanged.
                if (InitialRemoteWeek(new DateTime(2026, 10, 26), new DateTime(2026, 11, 1, 22, 0, 0), new[] {
                    new DateTime(2026, 11, 1, 23, 0, 0), new DateTime(2026, 11, 2, 7, 0, 0) }) != new DateTime(2026, 10, 26))
                    throw new InvalidOperationException("A visible upcoming schedule must preserve the current week.");
                // A week crossing months must name both months, and a week crossing years must
                // show both years.
                if (WeekLabel(new DateTime(2026, 10, 26)) != "Oct 26 – Nov 1, 2026" ||
                    WeekLabel(new DateTime(2026, 12, 28)) != "Dec 28, 2026 – Jan 3, 2027")
                    throw new InvalidOperationException("Calendar month/year boundaries must be explicit.");
                // Accepted are HTTPS URLs on ytimg image hosts (the i and i9 subdomains, with a
                // query string allowed) carrying the matching video ID; HTTP, another host and a
                // mismatched ID are rejected.
                if (!OfficialYouTubeThumbnail("https://i.ytimg.com/vi/abcDEF01234/hqdefault.jpg", "abcDEF01234") ||
                    !OfficialYouTubeThumbnail("https://i9.ytimg.com/vi/abcDEF01234/default.jpg?sqp=fixture", "abcDEF01234") ||
                    OfficialYouTubeThumbnail("http://i.ytimg.com/vi/abcDEF01234/hqdefault.jpg", "abcDEF01234") ||
                    OfficialYouTubeThumbnail("https://example.com/vi/abcDEF01234/hqdefault.jpg", "abcDEF01234") ||
                    OfficialYouTubeThumbnail("https://i.ytimg.com/vi/wrongClip00/hqdefault.jpg", "abcDEF01234"))
                    throw new InvalidOperationException("Remote thumbnails must use the same video ID on official HTTPS YouTube image hosts.");
                // The Meta demo identity and snapshot are restored in the finally; posts are
                // serialized to check that the read-only Meta views leave plans untouched.
                var oldMetaIdentity = demoMetaIdentity; var oldMetaSnapshot = demoMetaSnapshot; var metaBefore = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts);
                try
                {
                    MetaDemoForSmoke();
                    // The fixture must report no native Instagram future queue, and MetaCoverage
                    // must mention "partial" both for the fixture's published read and for an
                    // empty collection marked incomplete.
                    if (demoMetaSnapshot.InstagramNativeFutureQueueSupported ||
                        MetaCoverage(demoMetaSnapshot.InstagramPublished).IndexOf("partial", StringComparison.OrdinalIgnoreCase) < 0 ||
                        !MetaCoverage(new MetaReadCollection<MetaObservedPost> { Items = new List<MetaObservedPost>(), Complete = false }).Contains("partial"))
                        throw new InvalidOperationException("Meta partial reads must not imply complete Instagram future queues.");
                    // A Facebook URL passes for Facebook; a suffixed host, an Instagram URL
                    // checked as Facebook, and an HTTP Instagram URL must all be refused.
                    if (!SafeMetaLink("https://www.facebook.com/fixture", "Facebook") ||
                        SafeMetaLink("https://facebook.com.evil.test/fixture", "Facebook") ||
                        SafeMetaLink("https://www.instagram.com/fixture", "Facebook") ||
                        SafeMetaLink("http://www.instagram.com/fixture", "Instagram"))
                        throw new InvalidOperationException("Meta post links must remain on the matching official HTTPS platform.");
                    if (new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts) != metaBefore)
                        throw new InvalidOperationException("Meta read-only UI changed local plans.");
                }
                finally { demoMetaIdentity = oldMetaIdentity; demoMetaSnapshot = oldMetaSnapshot; }
                // Page IDs are accepted only as digits: empty, "0", a URL, plain text and a
                // leading minus sign must all be rejected.
                if (!ValidMetaPageId("123456789") || ValidMetaPageId("") || ValidMetaPageId("0") ||
                    ValidMetaPageId("https://facebook.com/123") || ValidMetaPageId("token-value") || ValidMetaPageId("-123"))
                    throw new InvalidOperationException("Explicit fallback must accept only numeric Page IDs, never URLs or credentials.");
                // demoNativeSchedules is a list that the fixture changes in place, so a copy of
                // its items is kept and the finally clears and refills that same list instead of
                // reassigning it.
                var nativeBefore = demoNativeSchedules.ToList(); var metaIdentityBefore = demoMetaIdentity;
                var metaSnapshotBefore = demoMetaSnapshot; var accountBefore = demoAccount; var remoteBefore = demoRemoteVideos;
                var unifiedBefore = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts);
                try
                {
                    UnifiedDemoForSmoke();
                    // Entries sharing an ID on different platforms must both appear, so the import
                    // cannot merge by ID alone.
                    var imported = ImportedSchedules();
                    if (imported.Count(p => p.Id == "shared-fixture-id") != 2)
                        throw new InvalidOperationException("Different platforms must remain separate even when IDs and dates match.");
                    // Single throws if the date-only fixture is missing or duplicated; the entry
                    // must have no UTC time yet keep its raw DateText.
                    var dateOnly = imported.Single(p => p.Id == "tt-date-only-fixture");
                    if (dateOnly.Utc.HasValue || string.IsNullOrWhiteSpace(dateOnly.DateText))
                        throw new InvalidOperationException("Date-only native evidence must remain unplaced, never inferred.");
                    // Coverage is checked from the YouTube item's local date: partial Instagram
                    // evidence shows as an observed minimum, and four days later a gap may be
                    // reported for YouTube but not for Instagram.
                    var start = ImportedLocal(imported.First(p => p.Platform == "YouTube")).Date;
                    if (!DailyImportedCoverage(start, imported, "All").Contains("IG ≥1"))
                        throw new InvalidOperationException("Partial Instagram evidence must be shown as observed minimum, not full coverage.");
                    if (!DailyImportedCoverage(start.AddDays(4), imported, "YouTube").Contains("gap") ||
                        DailyImportedCoverage(start.AddDays(4), imported, "Instagram").Contains("gap"))
                        throw new InvalidOperationException("Only complete known coverage may assert a future gap.");
                    if (new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state.Posts) != unifiedBefore)
                        throw new InvalidOperationException("Unified imported schedules changed local plans.");
                }
                finally { demoNativeSchedules.Clear(); demoNativeSchedules.AddRange(nativeBefore); demoMetaIdentity = metaIdentityBefore; demoMetaSnapshot = metaSnapshotBefore; demoAccount = accountBefore; demoRemoteVideos = remoteBefore; }
                // The TikTok and master view checks run only after every fixture above has been
                // restored.
                TikTokUiChecks();
                MasterUiChecks();
                // Stat must keep a missing metric ("Unavailable") distinct from a confirmed zero,
                // which prints as "0".
                if (Stat(0, false) != "Unavailable" || Stat(0, true) != "0")
                    throw new InvalidOperationException("Unavailable statistics must remain distinct from confirmed zero.");
                // The report is fixed text naming the rules checked; it is reached only when no
                // earlier check threw.
                var report = "PASS: both visible cancel buttons cancel while busy; staged credentials validated without saving; unavailable statistics differ from confirmed zero; stale close-save keeps edits open unless explicit discard, without retry; remote schedules keep read-only provenance/timezone and retain unconfirmed records without changing local plans; browser inspection selects safe Studio channel paths, keeps partial provenance without timestamps or API/local-plan mutation; month/year week labels explicit; automated YouTube sign-in remains blocked; planning snapshots include UTC reservations and calendar default respects explicit local view; first remote focus crosses Sunday/Monday boundary once and preserves later navigation; Meta partial coverage, Instagram queue limitation and safe links preserved without local-plan changes; explicit numeric Meta Page fallback validates before API verification; unified destinations stay separate and date-only evidence unplaced; partial coverage never claims empty daily gaps; TikTok visible rows preserve account/provenance and never infer dates or IDs; no network or credential writes.";
                return report;
            }
            finally { busy = wasBusy; }
        }

        private void DisconnectYouTube()
        {
            // In demo mode account changes are refused before the confirmation prompt, so fixtures
            // never reach AccountConnections.
            if (demo)
            {
                UiNotice.Show(this, "Account changes are disabled for this UI fixture.", "Demonstration mode");
                return;
            }
            // Any result other than Yes returns without touching the connection.
            if (UiNotice.Show(this, "Disconnect YouTube from this workspace? This removes this app’s saved tokens and cached channel records. It does not delete videos or revoke Google’s consent; you can remove that permission in your Google Account.",
                "Disconnect from this app", MessageBoxButton.YesNo, MessageBoxImage.None, "Disconnect YouTube") != MessageBoxResult.Yes)
                return;
            // After the workspace's YouTube connection is removed, the shell is rebuilt so that
            // account-dependent UI reflects the change.
            AccountConnections.Disconnect(Wid, "YouTube");
            Log("Disconnected YouTube from this workspace.");
            BuildShell();
        }

        public void SmokeYouTubeLibrary()
        {
            // Runs only in demo mode with a demo account loaded.
            if (!demo || demoAccount == null)
                throw new InvalidOperationException("Use explicit --smoke-account-demo for this isolated UI check.");
            // The capture is queued at ApplicationIdle before ShowYouTubeLibrary is called;
            // ShowDialog then blocks in a nested message loop, so the queued action runs after the
            // dialog has rendered.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // The dialog is found as the first application window other than this one; if
                // there is none, the main window simply closes.
                var library = Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x != this);
                if (library == null) { Close(); return; }
                library.UpdateLayout();
                // Renders at 96 DPI using the dialog's actual size; the file name uses the main
                // window's Width and Height, not the dialog's, and the file is written to the
                // application base directory.
                var bitmap = new RenderTargetBitmap((int)library.ActualWidth, (int)library.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(library);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var file = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "app-youtube-library-" + (int)Width + "x" + (int)Height + ".png")))
                    encoder.Save(file);
                // Closing the dialog ends ShowDialog, and closing the main window ends the smoke
                // run.
                library.Close();
                Close();
            }));
            ShowYouTubeLibrary();
        }

        private void ShowYouTubeLibrary()
        {
            // Without a connected identity, a notice is shown and the dialog is not built.
            var identity = ConnectedIdentity();
            if (identity == null)
            {
                UiNotice.Show(this, "Connect YouTube first, then sync your channel.", "YouTube library");
                return;
            }
            var videos = ConnectedVideos();
            // Height starts at 230 and grows by 90 per video, capped at 560: 2 videos give 410,
            // and 4 or more give 560.
            var w = Dialog("YouTube channel library", 860, Math.Min(560, 230 + videos.Count * 90));
            var root = new Grid { Margin = new Thickness(20) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            w.Content = root;
            // DateTime.MinValue marks a channel that has never synced.
            var lastSync = identity.LastSyncUtc == DateTime.MinValue ? "not yet run" : identity.LastSyncUtc.ToLocalTime().ToString("g");
            root.Children.Add(Stack(new UIElement[] {
                Text(identity.DisplayName, 16, Ink, true),
                Text((demo ? "UI DEMONSTRATION · " : "") + videos.Count + " cached video records · Read-only · Last sync " + lastSync, 12, Muted, false) }));

            // The search box and filter share row 1 and feed the render closure below.
            var tools = new Grid { Margin = new Thickness(0, 18, 0, 14) };
            tools.ColumnDefinitions.Add(new ColumnDefinition());
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            var query = Input("");
            query.ToolTip = "Search channel videos";
            query.Margin = new Thickness(0, 0, 12, 0);
            tools.Children.Add(query);
            var filter = new ComboBox { ItemsSource = new[] { "All videos", "Upcoming", "Published", "Private / unlisted" }, SelectedIndex = 0 };
            Grid.SetColumn(filter, 1);
            tools.Children.Add(filter);
            Grid.SetRow(tools, 1);
            root.Children.Add(tools);

            var list = new StackPanel();
            var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(scroll, 2);
            root.Children.Add(scroll);

            // render rebuilds the whole list from the cached videos; it runs once at startup and
            // again on every keystroke or filter change.
            Action render = () =>
            {
                list.Children.Clear();
                // Null titles count as empty, so they match only an empty query, which matches
                // every title.
                bool MatchesQuery(RemoteVideo v) => (v.Title ?? "").IndexOf(query.Text, StringComparison.OrdinalIgnoreCase) >= 0;
                // Filter indices follow the ComboBox item order: 0 all, 1 publish target later
                // than now, 2 public, 3 non-public with no publish target. A non-public video
                // scheduled for later appears under Upcoming, not under Private / unlisted.
                bool MatchesFilter(RemoteVideo v) =>
                    filter.SelectedIndex == 0 ||
                    filter.SelectedIndex == 1 && v.PublishAtUtc > DateTime.UtcNow ||
                    filter.SelectedIndex == 2 && v.PrivacyStatus == "public" ||
                    filter.SelectedIndex == 3 && v.PrivacyStatus != "public" && !v.PublishAtUtc.HasValue;
                // Sorts newest first by scheduled publish time, else by published time; videos
                // with neither sort last because of DateTime.MinValue.
                foreach (var video in videos.Where(MatchesQuery).Where(MatchesFilter)
                    .OrderByDescending(v => v.PublishAtUtc ?? v.PublishedAtUtc ?? DateTime.MinValue))
                {
                    // Captured by the Open button closure so each button opens its own row's
                    // video.
                    var selected = video;
                    var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                    // Scheduled targets are shown in the workspace time zone, while past publish
                    // times use the machine's local zone.
                    var when = video.PublishAtUtc.HasValue
                        ? "Publish target " + TimeZoneInfo.ConvertTimeFromUtc(video.PublishAtUtc.Value, TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)).ToString("g")
                        : video.PublishedAtUtc.HasValue
                            ? "Published " + video.PublishedAtUtc.Value.ToLocalTime().ToString("g")
                            : "No publish timestamp";
                    var details = Stack(new UIElement[] {
                        Text(video.Title, 14, Ink, true),
                        Text(video.PrivacyStatus + " · " + video.UploadStatus + " · " + when + (video.UnavailableOnLastSync ? " · NOT CONFIRMED in latest sync" : ""), AccountBodySize, Muted, false),
                        Text(Stat(video.Views, video.ViewsAvailable) + " views   " + Stat(video.Likes, video.LikesAvailable) + " likes   " + Stat(video.Comments, video.CommentsAvailable) + " comments", 12, Muted, false) });
                    Grid.SetColumn(details, 1);
                    row.Children.Add(details);
                    // The thumbnail reuses the scheduled-post frame by wrapping the video in a
                    // RemoteScheduledPost carrying only workspace, channel, ID and thumbnail URL.
                    var thumbnail = ScheduledFrame(Wid, new RemoteScheduledPost { WorkspaceId = Wid, ChannelId = identity.ChannelId, RemoteId = video.Id, ThumbnailUrl = video.ThumbnailUrl }, 56);
                    thumbnail.Width = 42;
                    thumbnail.HorizontalAlignment = HorizontalAlignment.Left;
                    row.Children.Add(thumbnail);
                    var open = Button("Open video", () =>
                    {
                        // Demo rows are not real videos, so Open shows a notice instead of
                        // launching a URL.
                        if (demo)
                        {
                            UiNotice.Show(w, "This is a UI fixture, not a real video.", "Demonstration mode");
                            return;
                        }
                        // The ID is escaped before being appended to the watch URL's query string.
                        OpenUrl("https://www.youtube.com/watch?v=" + Uri.EscapeDataString(selected.Id));
                    }, false, false);
                    open.FontSize = 12;
                    open.Padding = new Thickness(8);
                    Grid.SetColumn(open, 2);
                    row.Children.Add(open);
                    var verified = Text("Read from YouTube\n" + video.VerifiedUtc.ToLocalTime().ToString("g"), AccountBodySize, Muted, false);
                    Grid.SetColumn(verified, 3);
                    row.Children.Add(verified);
                    list.Children.Add(new Border { Child = row, BorderBrush = Hex("#E1E7EF"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 8, 0, 0) });
                }
                // The empty message tells apart a channel with no cached videos from a search or
                // filter that matched nothing.
                if (list.Children.Count == 0)
                    list.Children.Add(Text(videos.Count == 0 ? "Sync your channel to retrieve its video records." : "No matching videos.", 14, Muted, false));
            };
            query.TextChanged += (s, e) => render();
            filter.SelectionChanged += (s, e) => render();
            render();

            // Close sits in row 3 below the scroll area; ShowDialog blocks until the dialog is
            // closed.
            var close = Button("Close", w.Close, false, false);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(close, 3);
            root.Children.Add(close);
            w.ShowDialog();
        }

        /// <summary>
        /// Returns "Unavailable" whenever the metric is not available, whatever the value;
        /// otherwise a culture-formatted count with group separators, such as 12345 shown as 12,345
        /// in en-US.
        /// </summary>
        private static string Stat(long value, bool available)
        {
            if (!available) return "Unavailable";
            return value.ToString("N0");
        }
    }
}
