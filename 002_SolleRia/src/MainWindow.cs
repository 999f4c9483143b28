/*
 * Holds the constants and fields of the main WPF window of a scheduler that works across Facebook,
 * Instagram, YouTube and TikTok; the methods that use them are in the window's other partial
 * declarations. The JavaScript constants are expressions meant to run inside WebView2 pages. Most
 * of them return null or false on any page they are not written for, so the host can run them on
 * whatever page is open and read the result as a plain value. The remaining fields keep per-window
 * state, mostly string-keyed collections, alongside timers, cancellation sources and semaphores.
 * Static members are shared by every window in the process.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows.Automation;
using MessageBox = System.Windows.MessageBox;
using VisualBrush = System.Windows.Media.VisualBrush;
using Clipboard = System.Windows.Clipboard;
using StringAlignment = System.Drawing.StringAlignment;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using FontFamily = System.Windows.Media.FontFamily;

namespace SolleRia {
    public partial class MainWindow : Window {
    private const string BillingPage = "Billing & credits";
    /// <summary>
    /// Matches one platform name or its short form: facebook or fb, instagram or ig, youtube or yt,
    /// and tiktok, which has no short form. The pattern sets no case option, so whether "FB"
    /// matches depends on the RegexOptions of the Regex that embeds it.
    /// </summary>
    private const string DestinationName = "(?:facebook|fb|instagram|ig|youtube|yt|tiktok)";
    /// <summary>
    /// Further names may be joined by a comma (with an optional "and" after it), by " and ", or by
    /// "&amp;", with any spacing around. Example: "fb, ig and yt" matches as fb, then ", ", then
    /// ig, then " and ", then yt; the leading \s* backtracks to zero so \s+and\s+ can take the
    /// spaces. A bare space is not a separator, so under the $ in ScopeSuffix "for fb ig" is
    /// rejected.
    /// </summary>
    private const string DestinationList = DestinationName + "(?:\\s*(?:,\\s*(?:and\\s+)?|\\s+and\\s+|&)\\s*" + DestinationName + ")*";
    /// <summary>
    /// Accepts "all platforms", "all four platforms", "all 4 platforms", "four platforms" and "4
    /// platforms"; any other count or a word such as "every" is not covered.
    /// </summary>
    private const string AllDestinationNames = "(?:all(?:\\s+(?:four|4))?|four|4)\\s+platforms";
    /// <summary>
    /// Needs whitespace, then for, to, across or on, then whitespace, then either the all-platform
    /// phrase or a destination list, ending the text. Group 1 captures only the destinations.
    /// Example: "post this across all 4 platforms" gives group 1 "all 4 platforms", while "post to
    /// fb &amp; tiktok." fails because the final period stands between the list and $.
    /// </summary>
    private const string ScopeSuffix = "\\s+(?:for|to|across|on)\\s+(" + AllDestinationNames + "|" + DestinationList + ")$";
    private const double AccountBodySize = 11;
    /// <summary>
    /// Also the title of the batch command card with "..." appended; CommandCardFor accepts either
    /// this bare label or that title, so editing this one string changes both.
    /// </summary>
    private const string BatchScheduleLabel = "Schedule multiple videos";
    private const string VisualBoardDragFormat = "SolleRia.VisualScheduleRelease";
        /// <summary>
        /// Counts the visible cards that carry an image with alt text "Facebook", and only on the
        /// Facebook content calendar path; any other page gives null. A card counts only if no
        /// other matching card lies inside it, so a wrapper and its inner card give 1, not 2. Zero
        /// becomes null through count||null, so the host gets a number only when at least one card
        /// is on screen.
        /// </summary>
        private const string VisibleFacebookCards = "(()=>{\n        if(location.hostname!=='business.facebook.com'||!location.pathname.startsWith('/latest/content_calendar'))return null;\n        const cards=[...document.querySelectorAll('[aria-label]')].filter(e=>e.getClientRects().length && e.querySelector('img[alt=\"Facebook\"]'));\n        const count=cards.filter(e=>!cards.some(c=>c!==e && e.contains(c))).length;\n        return count||null;\n    })()";
    /// <summary>
    /// Returns the platform whose signed-in workspace is open, "signed-out:" plus a name on that
    /// platform's sign-in page, or null. Pages not served over https on the default port give null
    /// at once. A sign-in step blocks every signed-in answer but none of the signed-out ones. Such
    /// a step is an auth-like path segment, a visible password or one-time-code field, or a visible
    /// dialog asking to choose an account, grant access or enter a code. On YouTube, every channel
    /// link in the navigation drawer must name the channel in the path, and one of them must lead
    /// to its upload or content page.
    /// </summary>
    private const string StudioSignedIn = "(()=>{\n" +
"      const h=location.hostname,p=location.pathname;\n" +
"      if(location.protocol!=='https:' || location.port)return null;\n" +
"      const authStep=/\\/(?:login|signin|oauth|consent|checkpoint|challenge|two_factor|two_step_verification|auth_platform)(?:[/.]|$)/i.test(p) ||\n" +
"          [...document.querySelectorAll('input[type=password],input[autocomplete=one-time-code]')].some(e=>e.getClientRects().length) ||\n" +
"          [...document.querySelectorAll('[role=dialog],dialog[open]')].some(e=>e.getClientRects().length &&\n" +
"            /choose an? account|select an? account|switch accounts|grant (?:access|permission)|allow .{1,100} to access|review (?:the )?permissions|verify (?:your identity|it.s you)|enter (?:your |the )?(?:security |verification )?code/i.test(e.innerText||''));\n" +
"      if(!authStep && h==='business.facebook.com' && p.startsWith('/latest/')){\n" +
"        const tools=[...document.querySelectorAll('a[href]')].filter(a=>a.getClientRects().length && a.origin===location.origin &&\n" +
"          /^\\/latest\\/(?:inbox|settings|content_calendar|content|insights)(?:\\/|$)/.test(a.pathname));\n" +
"        const selected=/^\\d{10,30}$/.test(new URL(location.href).searchParams.get('asset_id')||'');\n" +
"        const create=[...document.querySelectorAll('button,[role=button],a')].some(e=>e.getClientRects().length && /^(create post|create ad)$/i.test((e.innerText||e.getAttribute('aria-label')||'').trim()));\n" +
"        if(tools.length && (selected || create || new Set(tools.map(a=>a.pathname)).size>=2))return 'Facebook';\n" +
"      }\n" +
"      if(!authStep && h==='studio.youtube.com' && /^\\/channel\\/UC[\\w-]{22}(?:\\/|$)/.test(p)){\n" +
"        const owner=p.split('/')[2],links=[...document.querySelectorAll('ytcp-navigation-drawer a[href^=\"/channel/\"]')].filter(a=>a.origin===location.origin);\n" +
"        if(links.some(a=>a.pathname==='/channel/'+owner+'/videos/upload' || a.pathname==='/channel/'+owner+'/content') && links.every(a=>a.pathname.split('/')[2]===owner))return 'YouTube';\n" +
"      }\n" +
"      if(!authStep && h==='www.instagram.com' && document.querySelector('a[href^=\"/direct/inbox\"]'))return 'Instagram';\n" +
"      if(!authStep && h==='www.tiktok.com' && p.startsWith('/tiktokstudio/') && document.querySelector('button[data-tt=\"Header_NewHeader_Clickable\"] img,a[data-tt=\"Header_NewHeader_TUXMenuItem\"][href^=\"/@\"]'))return 'TikTok';\n" +
"      if(h==='www.instagram.com' && p.startsWith('/accounts/login'))return 'signed-out:Instagram';\n" +
"      if(h==='www.tiktok.com' && /^\\/login(?:\\/|$)/.test(p))return 'signed-out:TikTok';\n" +
"      if(h==='accounts.google.com' && document.querySelector('input[type=email],input[type=password]'))return 'signed-out:YouTube';\n" +
"      if((h==='www.facebook.com' && /^\\/login(?:[/.]|$)/.test(p)) || (h==='business.facebook.com' && [...document.querySelectorAll('a,button,[role=button]')].some(e=>e.getClientRects().length && /^continue with facebook$/i.test((e.innerText||'').trim()))))return 'signed-out:Facebook';\n" +
"      return null;\n" +
"    })()";
    /// <summary>
    /// A function expression, not a call, so the host has to apply it to an argument before
    /// evaluation. It is true only on the TikTok Studio upload page, and only when three conditions
    /// hold. Exactly one visible Draft.js editor with role combobox exists. A visible leaf text
    /// equals the argument exactly. Another leaf reads "Uploaded (…)" with 1 to 100 characters in
    /// the brackets after NFKC normalization. Visible means the element has layout boxes, has no
    /// hidden or aria-hidden ancestor (closest also tests the element itself) and is not styled
    /// visibility:hidden.
    /// </summary>
    private const string EmbeddedTikTokTransferStatus = "(name=>{\n" +
"            if(location.origin!=='https://www.tiktok.com'||!/^\\/tiktokstudio\\/upload\\/?$/.test(location.pathname))return false;\n" +
"            const visible=e=>e.getClientRects().length&&!e.closest('[hidden],[aria-hidden=true]')&&getComputedStyle(e).visibility!=='hidden';\n" +
"            const labels=[...document.querySelectorAll('span,p,div')].filter(e=>!e.children.length&&visible(e)).map(e=>e.textContent.trim());\n" +
"            const editors=[...document.querySelectorAll('div[contenteditable=true][role=combobox].public-DraftEditor-content')].filter(visible);\n" +
"            return editors.length===1 && labels.includes(name) && labels.some(t=>/^Uploaded\\s*\\([^)]{1,100}\\)$/i.test(t.normalize('NFKC')));\n" +
"        })";
    /// <summary>
    /// EXPECTED and DIRECTION are bare identifiers in the text, so before the script can run they
    /// must be replaced with a quoted asset id and a button index, or be defined in the page. It
    /// returns false unless several checks pass. The Facebook content calendar must show that
    /// asset. Exactly one visible "Today" button must exist. Its grandparent must hold exactly
    /// three buttons reading Left, Today and Right once spaces and zero-width spaces are collapsed.
    /// DIRECTION then picks the button to click: 0 is Left, 1 is Today, 2 is Right.
    /// </summary>
    private const string WeekMove = "(()=>{if(location.hostname!=='business.facebook.com'||location.pathname!=='/latest/content_calendar'||new URL(location.href).searchParams.get('asset_id')!==EXPECTED)return false;\n" +
"      const norm=e=>(e.innerText||'').replace(/[\\s\\u200B]+/g,' ').trim();\n" +
"      const today=[...document.querySelectorAll('button,[role=button]')].filter(e=>e.getClientRects().length&&norm(e)==='Today');\n" +
"      const buttons=today.length===1 && today[0].parentElement?.parentElement?.querySelectorAll('button,[role=button]');\n" +
"      if(buttons?.length!==3 || [...buttons].map(norm).join('/')!=='Left/Today/Right')return false;\n" +
"      buttons[DIRECTION].click();return true;})()";
    private const string CompanionOrigin = "https://companion.example";
    private const string CalendarPlayerPage = "https://calendar.midnight.invalid/preview";
    /// <summary>
    /// A self-contained player page. Its Content Security Policy allows same-origin media plus
    /// inline script and style, and blocks fetches, frames and every other source, so '/media' must
    /// be served from the page's own origin. The video is muted, which browsers require for
    /// autoplay without a user gesture, and it loops. Each timeupdate after playback starts posts
    /// the current time in seconds as a string through chrome.webview.postMessage. A media error or
    /// a rejected play() posts the literal "error", which the host has to tell apart from the
    /// numeric messages.
    /// </summary>
    private const string LocalPlayerHtml = "<!doctype html><meta charset=utf-8>\n" +
"<meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; media-src 'self'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'none'; frame-src 'none'; base-uri 'none'\">\n" +
"<style>*{margin:0;width:100%;height:100%;background:#111925;overflow:hidden}video{object-fit:contain}</style>\n" +
"<video muted autoplay loop playsinline src='/media'></video><script>\n" +
"const v=document.querySelector('video');v.ontimeupdate=()=>{if(!v.paused&&v.currentTime>0)chrome.webview.postMessage(String(v.currentTime))};\n" +
"v.onerror=()=>chrome.webview.postMessage('error');v.play().catch(()=>chrome.webview.postMessage('error'));\n" +
"</script>";
    /// <summary>
    /// Both use ordinal comparison, so keys that differ in case are separate entries. Storing
    /// Task&lt;int&gt; rather than int lets an entry exist while its work is still running.
    /// </summary>
    private readonly HashSet<string> reconciledTitleReads = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<int>> titleReconciliationTasks = new Dictionary<string, Task<int>>(StringComparer.Ordinal);
    /// <summary>
    /// Static, so every window in the process shares one value. Both stay null unless assigned, so
    /// a caller has to check before invoking them.
    /// </summary>
    public static Func<string, AppState, Task<string>> AiResponder;
    public static Func<Video, AppState, Task<string>> CaptionGenerator;
    /// <summary>
    /// Not readonly: it defaults to Integrations.Configure and can be replaced for every window at
    /// once.
    /// </summary>
    public static Action<Window, AppState> ConfigureAi = Integrations.Configure;
    /// <summary>
    /// Instance brushes with no initializer, so they stay null until a method of the window assigns
    /// them.
    /// </summary>
    Brush Navy, Lime, Ink, Muted, Paper;
    AppState state;
    Grid shell;
    StackPanel content;
    TextBlock toast;
    TextBox chat;
    ComboBox workspacePicker;
    /// <summary>
    /// Starts on "Overview", the same page name the "Review and save" card passes to ShowPage.
    /// </summary>
    string page = "Overview";
    int inboxReadRequest;
    /// <summary>
    /// Initial and maximum count are both 1, so only one caller holds it at a time, and a second
    /// waiter blocks until Release.
    /// </summary>
    readonly SemaphoreSlim inboxCoverageGate = new SemaphoreSlim(1, 1);
    string masterCreator = "All licensed creators";
    string masterPlatform = "All platforms";
    string masterScope;
    bool masterFocused;
    readonly List<WorkspaceScheduleView> demoMasterViews = new List<WorkspaceScheduleView>();
    /// <summary>
    /// Evaluated once when the window object is constructed, so the shown week does not advance by
    /// itself if the window stays open past the end of the week. The same holds for monthAnchor,
    /// calendarFocusDay and boardFirstDay.
    /// </summary>
    DateTime week = PlannerSunday(DateTime.Today);
    bool demo;
    bool operationBusy;
    bool compactCalendar;
    bool analyticsLocal;
    bool calendarRemote;
    string calendarPlatform;
    /// <summary>
    /// OrdinalIgnoreCase, so "YouTube" and "youtube" address the same entry.
    /// </summary>
    readonly Dictionary<string, string> calendarPlatformChoices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly List<NativeScheduleBatch> demoNativeSchedules = new List<NativeScheduleBatch>();
    readonly Dictionary<string, string> demoMediaGroups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    List<ImportedSchedule> selectedImportedGroup;
    readonly Dictionary<string, string> nativeReadErrors = new Dictionary<string, string>(StringComparer.Ordinal);
    readonly Dictionary<string, bool> calendarViewChoices = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// No comparer is given, so this set compares strings ordinally and case-sensitively, unlike
    /// the case-insensitive dictionaries around it.
    /// </summary>
    readonly HashSet<string> remoteFocusDone = new HashSet<string>();
    bool accountsBrowser;
    BrowserWorkerClient browserWorker;
    /// <summary>
    /// Case-insensitive keys, like frameCache and frameRetryAfter below.
    /// </summary>
    readonly Dictionary<string, int> browserPageCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    DispatcherTimer timer;
    /// <summary>
    /// The cache holds tasks, so an entry exists while its image is still loading. A task that
    /// later faults stays in the dictionary until something removes it.
    /// </summary>
    readonly Dictionary<string, Task<BitmapSource>> frameCache = new Dictionary<string, Task<BitmapSource>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the same case-insensitive comparer as frameCache, so one key addresses the matching
    /// entries in both.
    /// </summary>
    readonly Dictionary<string, DateTime> frameRetryAfter = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    string lastFrameSourceSize;
    readonly Dictionary<string, LibraryViewState> libraryViews = new Dictionary<string, LibraryViewState>();
    PreviewState activePreview;
    CancellationTokenSource accountCancellation;
    AccountIdentity demoAccount;
    List<RemoteVideo> demoRemoteVideos;
    MetaConnectionClient metaClient;
    string metaClientKey;
    string metaError;
    MetaReadIdentity demoMetaIdentity;
    MetaReadSnapshot demoMetaSnapshot;
    string accountLoadError;
    BrowserObservation demoBrowserObservation;
    RemoteSourceLinkRepository demoSourceLinks;
    readonly SemaphoreSlim sourceLinkGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Ordinal, case-sensitive keys, unlike frameCache. The two queues beside these caches keep
    /// keys in first-in, first-out order, apart from the dictionaries.
    /// </summary>
    readonly Dictionary<string, Task<BitmapSource>> youtubeThumbs = new Dictionary<string, Task<BitmapSource>>(StringComparer.Ordinal);
    readonly Queue<string> youtubeThumbOrder = new Queue<string>();
    readonly Queue<string> frameOrder = new Queue<string>();
    /// <summary>
    /// Starts with four permits, so up to four holders run at once. Built with one argument, its
    /// maximum is Int32.MaxValue, so an extra Release raises the count instead of throwing.
    /// </summary>
    readonly SemaphoreSlim frameGate = new SemaphoreSlim(4);
    /// <summary>
    /// Static and null until first built; once set, every window shares the same Style.
    /// </summary>
    static Style flatMenuItemStyle;
    bool switchingWorkspace;
    static readonly string[] SidebarLines = {
        "20 16 42 19 56 29 77 30 75 54 73 80", "52 11 40 10 21 16 14 21 10 28",
        "80 29 85 42 92 41", "55 11 54 9 52 12 55 12 55 11",
        "75 53 50 55 47 57 48 61 52 59 53 58 55 58 57 59 58 59 58 57 49 47 48 45 46 43 45 42 44 42 43 40 39 43 36 43 32 44 31 40 25 39 21 39 20 37 17 35 20 10 31 21 35 23 39 26 42 28",
        "45 30 45 53 41 57", "49 15 50 25 42 30 40 46 34 52", "61 13 62 20 58 24 53 30 56 36 61 37 68 35 73 30 80 29",
        "66 31 63 32 62 35 61 40 59 43 58 46 57 49 57 53 55 57", "53 24 46 30 55 35 64 36 70 33 76 29 81 30",
        "40 20 39 40", "58 31 56 51 57 66", "79 39 85 44 90 40", "18 25 23 30 29 31 30 29",
        "34 38 27 39 20 39", "45 57 45 48 50 50 50 58", "23 42 34 40 40 42 44 42",
        "35 19 33 42", "25 45 20 53 14 55", "42 50 39 44 36 40 36 33 41 31 48 27 52 25 58 26 60 29 59 33",
        "60 26 63 30 65 36 66 45 67 40 66 37 65 36 63 36", "37 30 30 32 22 30 16 27",
        "29 48 34 53 40 56", "37 52 33 54 28 52 21 50 16 50", "35 63 40 60 45 57", "33 60 38 65 45 65",
        "17 31 13 34 16 41 21 45 28 44 34 45 41 45 40 55 43 59 46 58 45 50 44 46 44 42 43 42", "15 32 21 31 27 34",
        "27 47 22 48 16 48", "18 48 16 52 17 59 22 59 28 61 33 62 41 60", "17 43 14 44 13 47",
        "44 44 45 41 49 34 53 28 52 23 52 19 54 18 55 20 57 25", "50 19 47 11 40 7 35 7 30 8 26 10 23 12 23 4"
    };
    /// <summary>
    /// Same form as SidebarLines: strings of space-separated integers, holding their own values.
    /// </summary>
    static readonly string[] WorkspaceLines = {
        "25 18 36 21 46 26 57 27 56 43 54 59", "44 14 35 13 26 17 22 20 19 24",
        "57 26 60 33 64 33", "45 14 46 11 44 14 46 14 46 13",
        "56 42 41 44 39 45 39 48 43 47 43 46 45 46 47 47 48 47 48 45 40 37 40 35 38 34 37 34 36 32 32 34 29 34 26 34 25 32 20 30 17 30 16 29 14 27 16 13 23 16 25 18 28 19",
        "36 27 36 44 33 46", "40 12 40 20 34 24 33 37 28 41", "49 11 50 16 46 19 42 24 45 28 49 29 55 27 56 24 60 25",
        "53 26 50 27 49 28 49 32 48 34 47 36 47 39 46 42 46 44", "42 20 38 24 45 28 51 28 56 26 60 25",
        "31 15 31 31", "46 25 45 40 46 52", "59 31 63 35 66 32", "14 20 18 23 23 24",
        "27 31 22 32 16 30", "36 46 36 39 40 40 39 45", "18 33 27 32 32 34",
        "28 15 27 32", "20 37 16 43 10 45", "33 42 32 35 29 31 29 26 33 24 39 21 42 20 47 20 49 22 48 26",
        "49 21 51 24 53 29 54 36 54 32 53 29 52 28 51 28", "29 23 24 25 17 23 12 20",
        "23 39 27 42 32 44", "29 41 26 43 22 42 16 40 13 40", "27 49 32 46 36 45", "26 47 29 51 36 51",
        "12 24 10 26 12 32 16 35 22 34 28 34 32 35 37 34 32 45 34 47 36 46 35 39 35 34 34 33", "11 25 16 24 22 26",
        "22 37 17 38 12 38", "14 38 12 41 13 46 17 47 22 48 26 49 33 47", "13 33 11 34 11 37"
    };
    /// <summary>
    /// Static brushes created once per process and shared by every window, unlike the instance
    /// brushes Navy, Lime, Ink, Muted and Paper.
    /// </summary>
    static readonly Brush SidebarContours = FrozenBrush("#6D5268");
    static readonly Brush LightContours = FrozenBrush("#EAE1D4");
    static readonly Brush DarkContours = FrozenBrush("#5A5358");
    static readonly Brush SidebarTitleContours = FrozenBrush("#8C7484");
    static readonly Brush LightTitleContours = FrozenBrush("#ECE2D7");
    static readonly Brush DarkTitleContours = FrozenBrush("#635C60");
    readonly Dictionary<string, List<string>> recentNotices = new Dictionary<string, List<string>>();
    readonly Dictionary<string, double> pageScrollPositions = new Dictionary<string, double>();
    int pageRenderVersion;
    bool overviewCompact;
    Action closeMasterDay;
    /// <summary>
    /// A set per key, so adding the same Border twice keeps one reference.
    /// </summary>
    readonly Dictionary<string, HashSet<Border>> frameConsumers = new Dictionary<string, HashSet<Border>>();
    string commandPlatform;
    readonly Dictionary<string, string> commandScheduleResults = new Dictionary<string, string>();
    TextBlock commandScheduleStatus;
    StackPanel commandRecent;
    /// <summary>
    /// Neither const nor readonly, so the starting limit of 10 can change at run time.
    /// </summary>
    int commandHistoryLimit = 10;
    string selectedSettingsTab = "lookandfeel";
    Video captionReviewSource;
    Action<string> captionReviewNavigate;
    DispatcherTimer instagramTimer;
    CancellationTokenSource instagramLifetime;
    bool instagramRunnerActive;
    readonly HashSet<string> instagramRecovered = new HashSet<string>();
    readonly AppJobDispatcher instagramDispatch = new AppJobDispatcher();
    readonly Dictionary<string, string> instagramJobNotices = new Dictionary<string, string>();
    /// <summary>
    /// A ConcurrentDictionary, the one collection in this Instagram group that several threads can
    /// update without an outside lock; its neighbours are plain dictionaries and sets.
    /// </summary>
    readonly ConcurrentDictionary<string, DateTime> instagramReceiptNext = new ConcurrentDictionary<string, DateTime>();
    TikTokConnectionClient tiktokConnection;
    string tiktokConnectionKey;
    string tiktokConnectionError;
    DispatcherTimer tiktokTimer;
    CancellationTokenSource tiktokLifetime;
    bool tiktokRunnerActive;
    readonly HashSet<string> tiktokRecovered = new HashSet<string>();
    /// <summary>
    /// A plain object with no data, fit only as the target of lock statements.
    /// </summary>
    readonly object tiktokRecoveryGate = new object();
    readonly AppJobDispatcher tiktokDispatch = new AppJobDispatcher();
    readonly Dictionary<string, string> tiktokRunnerNotices = new Dictionary<string, string>();
    readonly PendingMetaScheduleRead pendingMetaRead = new PendingMetaScheduleRead();
    bool backgroundTickRunning;
    bool updateClosingSaved;
    bool updatesWindowClosing;
    bool updateInstalling;
    ProcessStartInfo preparedUpdateLaunch;
    UpdateRelease checkedUpdate;
    UpdateStaging stagedUpdate;
    CancellationTokenSource updateCancellation;
    bool startupPreparing;
    bool startupAborting;
    bool startupCoverageComplete;
    int startupCoverageRequest;
    List<InboxVideoCoverage> startupDeferredCoverage;
    readonly List<StudioReturnCheck> studioReturnChecks = new List<StudioReturnCheck>();
    bool checkingStudioReturns;
    /// <summary>
    /// Two levels of keys; both levels use the default ordinal, case-sensitive string comparer.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, StudioBadgeWatch>> studioBadgeWatches = new Dictionary<string, Dictionary<string, StudioBadgeWatch>>();
    Action refreshVisibleInbox, refreshInboxBadges;
    IList<Video> visibleLibraryVideos;
    WrapPanel visibleLibraryPanel;
    string libraryBadgeOwner;
    readonly Dictionary<string, Dictionary<string, InboxVideoCoverage>> libraryBadgeDisplays = new Dictionary<string, Dictionary<string, InboxVideoCoverage>>();
    string sidebarCreatorId, sidebarCreatorName;
    Border sidebarCreatorAvatar;
    static readonly Thickness LibraryTileMargin = new Thickness(11, 11, 11, 4);

    /// <summary>
    /// Static and shared by every window. Each action receives the window and the chosen platform
    /// ("All platforms" or one name) rather than capturing instance state. The batch card's title is
    /// BatchScheduleLabel with "...", so both stay in step through the constant.
    /// </summary>
    static readonly CommandCard[] CommandCards = {
        new CommandCard("upload", "Import files", "Add existing videos to review.", (w,p)=>w.Import(), false),
        new CommandCard("accounts", "Connect Instagram", "Sign in to Instagram Professional Dashboard.", (w,p)=>w.OpenLibraryStudio(w.Wid, "Instagram", null, true), true),
        new CommandCard("accounts", "Connect YouTube", "Sign in to YouTube Studio.", (w,p)=>w.OpenLibraryStudio(w.Wid, "YouTube", null, true), true),
        new CommandCard("accounts", "Connect TikTok", "Sign in to TikTok Studio.", (w,p)=>w.OpenLibraryStudio(w.Wid, "TikTok", null, true), true),
        new CommandCard("accounts", "Connect Facebook", "Sign in to Facebook Business Suite.", (w,p)=>w.OpenLibraryStudio(w.Wid, "Facebook", null, true), true),
        new CommandCard("plan", "Prepare schedule", "Choose videos and destinations.", (w,p)=>w.Plan(), true),
        new CommandCard("calendar", BatchScheduleLabel + "...", "Distribute the chosen videos over a date range.", (w,p)=>w.OpenVideoBatch(PlatformsInScope(p)), true),
        new CommandCard("upload", ShareBatchRunner.UploadVerb + "...", ShareBatchRunner.UploadGlossary, (w,p)=>w.ImportBatch(ShareBatchRunner.Upload), true),
        new CommandCard("share", ShareBatchRunner.ShareVerb + "...", ShareBatchRunner.ShareGlossary, (w,p)=>w.ImportBatch(ShareBatchRunner.Share), true),
        new CommandCard("check", "Review planner", "Confirm the shown records really exist.", (w,p)=>w.StartPlannerRefresh(true), true),
        new CommandCard("edit", "Review and save", "Check drafts before saving them.", (w,p)=>w.ShowPage("Overview"), true),
        new CommandCard("accounts", "Connect Meta business", "Connect Facebook Pages and Instagram through Meta.", (w,p)=>w.ConnectMeta(), true),
        new CommandCard("clock", "Show tomorrow", "See tomorrow’s scheduled videos.", (w,p)=>w.ShowTomorrow(p), true),
        new CommandCard("plan", "Fill empty dates", "Plan videos onto days with nothing scheduled.", (w,p)=>w.FillEmptyDates(p), true),
        new CommandCard("check", "Check daily coverage", "Compare the planned schedule with each platform.", (w,p)=>w.StartScheduleConformance(null, p), true),
        new CommandCard("sync", "Sync accounts", "Read the connected accounts’ schedules again.", (w,p)=>w.StartReadOnlyCalendarRefresh(p), true),
        new CommandCard("command", "Pending destinations", "No destinations are waiting.", (w,p)=>w.ShowCommandReleaseRecovery(p), true),
        new CommandCard("caption-text", "Improve captions", "Choose a video and improve its caption.", (w,p)=>w.CommandImproveCaption(), true),
        new CommandCard("calendar", "Schedule a post", "Schedule one video on the chosen platforms.", (w,p)=>w.StartCommandSchedulePost(PlatformsInScope(p)), true),
        new CommandCard("sync", "Sync existing posts", "Match posts already on the platforms with the library.", (w,p)=>w.StartCommandPostSync(PlatformsInScope(p)), true)
    };
    /// <summary>
    /// The card a command label names: its own label ignoring case, the batch label without its
    /// "...", or "Import files" for the chat phrase "import". Null when no card does that job.
    /// </summary>
    static CommandCard CommandCardFor(string label) => Array.Find(CommandCards, c => string.Equals(c.Label, label == "import" ? "Import files" : label, StringComparison.OrdinalIgnoreCase) || c.Label == label + "...");
    // Tokenizable command phrases; anything else sends normally.
    static readonly string[] ChatCommands = { "import", "save captions", "connect instagram", "connect meta business", "connect facebook", "connect tiktok", "connect youtube", "prepare schedule" };
    /// <summary>
    /// Buttons as keys compare by reference, so two buttons with equal content are still separate
    /// entries.
    /// </summary>
    readonly Dictionary<Button, string> runningButtonActions = new Dictionary<Button, string>();
    StackPanel processingStrip;
    TextBlock processingLabel;
    readonly List<Window> progressWindows = new List<Window>();
    readonly Dictionary<string, DateTime> evidenceRefreshAttempts = new Dictionary<string, DateTime>();
    readonly Dictionary<string, string> evidenceRefreshErrors = new Dictionary<string, string>();
    bool calendarMonthView;
    DateTime monthAnchor = DateTime.Today;
    DateTime calendarFocusDay = DateTime.Today;
    readonly Dictionary<string, string> commandDrafts = new Dictionary<string, string>();
    BatchRepository batchRepository;
    /// <summary>
    /// Ordinal keys, so entries differing only in case are kept apart.
    /// </summary>
    readonly Dictionary<string, string> batchProblemDetails = new Dictionary<string, string>(StringComparer.Ordinal);
    int overviewStatusRequest;
    List<string> connectedCreatorPlatforms;
    List<string> displayConnectedPlatforms;
    Action refreshOverviewGallery;
    readonly Dictionary<string, Task<VideoReviewMetadata>> sourceReviewTasks = new Dictionary<string, Task<VideoReviewMetadata>>(StringComparer.Ordinal);
    readonly HashSet<string> sourceReviewFailures = new HashSet<string>(StringComparer.Ordinal);
    bool automaticMetadataRunning;
    bool metadataClosing;
    readonly HashSet<string> automaticMetadataServiceBlocks = new HashSet<string>(StringComparer.Ordinal);
    CancellationTokenSource metadataCancellation;
    bool loadingImportCoverage;
    string pendingImportWorkspace;
    /// <summary>
    /// Starts at 30 days, while dashboardDays starts at 28; the two ranges are independent fields.
    /// </summary>
    int supporterDays = 30;
    bool supporterRangePending;
    string supporterPlatform;
    string supporterStatus;
    string supporterDraftKey;
    string supporterDraftErrorKey;
    string supporterDraftError;
    /// <summary>
    /// Readonly with no initializer, so it stays null unless a constructor of this class assigns
    /// it, and no later method can replace it.
    /// </summary>
    readonly List<SupporterConversation> supporterDemo;
    bool supporterWorking, supporterRefreshing, supporterPreviewPinned;
    Window supporterPreviewWindow;
    UIElement supporterBackdrop;
    TextBlock supporterPreviewStatus;
    Button supporterRefreshButton;
    /// <summary>
    /// Case-insensitive keys; each value pairs two strings, read through Item1 and Item2.
    /// </summary>
    readonly Dictionary<string, Tuple<string, string>> supporterCreatorProfiles = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
    Action supporterPreviewRefresh;
    readonly Dictionary<string, SupporterInbox> supporterViewCache = new Dictionary<string, SupporterInbox>();
    readonly Dictionary<string, int> supporterViewLoads = new Dictionary<string, int>();
    readonly HashSet<string> supporterViewLoaded = new HashSet<string>();
    int supporterViewGeneration;
    string supporterNotice, supporterLoadedWorkspace;
    SupporterInbox supporterInbox;
    int supporterRefreshGeneration;
    CancellationTokenSource supporterCancellation;
    DispatcherTimer supporterTimer;
    string supporterFocusPlatform;
    Panel supporterToolbar;
    readonly Dictionary<string, double> supporterOffsets = new Dictionary<string, double>();
    readonly Dictionary<string, double> supporterColumnOffsets = new Dictionary<string, double>();
    readonly Dictionary<string, Tuple<string, double>> supporterColumnReadings = new Dictionary<string, Tuple<string, double>>();
    readonly Dictionary<string, StudioPeriodReport> studioPeriods = new Dictionary<string, StudioPeriodReport>();
    readonly HashSet<string> loadingStudioPeriods = new HashSet<string>();
    readonly Dictionary<string, DateTime> lastStudioPeriods = new Dictionary<string, DateTime>();
    string dashboardPlatform = "", dashboardWorkspace = "", saveStatusWorkspace;
    bool dashboardAutoRefresh,dashboardReducedMotion,dashboardRefreshing,dashboardLoading;
    int dashboardDays = 28;
    long dashboardGeneration;
    DispatcherTimer dashboardTimer;
    CancellationTokenSource dashboardCancellation;
    StackPanel dashboardBody,dashboardAccess,dashboardChartProgress;
    SupporterInbox dashboardInbox;
    TextBlock dashboardStatus;
    readonly Dictionary<string,Button> dashboardPlatformButtons = new Dictionary<string,Button>();
    AnalyticsDashboardData dashboardData;
    readonly Dictionary<string,List<Point>> dashboardPreviousPoints = new Dictionary<string,List<Point>>();
    readonly Dictionary<string,double> dashboardPreviousBars = new Dictionary<string,double>();
    readonly Dictionary<string,Color> dashboardPreviousHeat = new Dictionary<string,Color>();
    /// <summary>
    /// The same four names StudioSignedIn returns for signed-in pages. The readonly field fixes the
    /// array reference, but its elements can still be overwritten.
    /// </summary>
    static readonly string[] BoardPlatformNames = { "YouTube", "Instagram", "Facebook", "TikTok" };
    readonly Dictionary<string, VisualScheduleDraft> boardDrafts = new Dictionary<string, VisualScheduleDraft>();
    VisualScheduleDraft boardDraft;
    VisualBoardDrag boardPick;
    bool showScheduleSources;
    bool visualBoardSaving;
    /// <summary>
    /// Not readonly, so these collections can be replaced wholesale as well as cleared.
    /// </summary>
    List<VisualBoardCard> boardReservations = new List<VisualBoardCard>();
    Dictionary<string, HashSet<DateTime>> boardUsedTimes = new Dictionary<string, HashSet<DateTime>>();
    Dictionary<string, HashSet<DateTime>> replaceablePlanTimes = new Dictionary<string, HashSet<DateTime>>();
    TextBlock boardHintLabel;
    Border boardInspector;
    DateTime boardFirstDay = PlannerSunday(DateTime.Today);
    string boardMessageWorkspace, boardMessage;
    string saveStatus;
    TextBlock saveStatusLabel;
    ProgressBar saveProgress;
    bool boardRefreshing;
    readonly Dictionary<string, CalendarRefreshState> calendarRefreshes = new Dictionary<string, CalendarRefreshState>();
    string calendarRecoveryWorkspace, calendarRecoveryMessage, calendarRecoveryLabel;
    Action calendarRecoveryAction;
    Button boardRefreshButton;
    string boardRefreshButtonWorkspace;
    /// <summary>
    /// Built on first access to Value. With the default Lazy thread-safety mode, the factory runs
    /// at most once per process even under concurrent access, and every window gets the same
    /// template.
    /// </summary>
    static readonly Lazy<ControlTemplate> boardDisclosureTemplate = new Lazy<ControlTemplate>(BoardDisclosureTemplateFactory);
    bool boardSchedulingSelection;
    string boardEvidenceOwner;
    DateTime boardEvidenceRead;
    long boardEvidenceRevision;
    List<ImportedSchedule> boardEvidenceRows = new List<ImportedSchedule>();
    NativeMediaGroupLookup boardLinks;
    string boardSlotOutcome;
    bool visualSaveRunning, visualReviewOpening;
    /// <summary>
    /// Holds creation tasks, so one entry per key exists from the moment creation starts.
    /// </summary>
    readonly Dictionary<string, Task<CoreWebView2Environment>> studioEnvironments = new Dictionary<string, Task<CoreWebView2Environment>>();
    readonly Dictionary<string, DateTime> plannerChecks = new Dictionary<string, DateTime>();
    readonly Dictionary<string, DateTime> completedLibraryWeeks = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> plannerMessages = new Dictionary<string, string>();
    readonly Dictionary<string, string> instagramPlannerMessages = new Dictionary<string, string>();
    readonly Dictionary<string, string> plannerRanges = new Dictionary<string, string>();
    readonly HashSet<string> plannerReading = new HashSet<string>();
    DispatcherTimer plannerTimer;
    /// <summary>
    /// The invariant culture writes 1.5 as "1.5" and parses it back the same way, even on systems
    /// whose culture uses a decimal comma.
    /// </summary>
    static readonly CultureInfo CsvCulture = CultureInfo.InvariantCulture;
    readonly HashSet<string> activeStudioReads = new HashSet<string>();
    readonly Dictionary<string, DateTime> studioReadAt = new Dictionary<string, DateTime>();
    readonly Dictionary<string, string> studioReadStatus = new Dictionary<string, string>();
    readonly Dictionary<string, DateTime> studioFileChecks = new Dictionary<string, DateTime>();
    NamedPipeServerStream chatPipe;
    bool closingChatPipe, commandWaiting;
    /// <summary>
    /// Case-insensitive keys, so "Connect TikTok" and "connect tiktok" reach the same entry,
    /// matching the lowercase phrases listed in ChatCommands.
    /// </summary>
    readonly Dictionary<string, Action> chatCommandActions = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
    readonly List<UploadActivity> activeUploads = new List<UploadActivity>();
    Border uploadOverlay;
    bool uploadsMinimized, showSavedPostLinks;
    ActivityEntry reviewedReceipt;
    readonly Dictionary<string, Dictionary<string, string>> lastIssue = new Dictionary<string, Dictionary<string, string>>();
    readonly Dictionary<string, DateTime> linkChecks = new Dictionary<string, DateTime>();
    readonly Dictionary<string, List<InstagramLocalJob>> instagramAttention = new Dictionary<string, List<InstagramLocalJob>>();
    readonly HashSet<string> dismissedUploadIssues = new HashSet<string>();
    readonly Dictionary<string, string> overlayPhotos = new Dictionary<string, string>();
    /// <summary>
    /// One listener per key; keys ignore case.
    /// </summary>
    readonly Dictionary<string, TcpListener> companionListeners = new Dictionary<string, TcpListener>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Five steps, with "Captions" and "Caption" as separate entries; index 0 is "Connect".
    /// </summary>
    static readonly string[] SetupSteps = { "Connect", "Captions", "Metadata", "Review", "Caption" };
    int setupReviewStep;
    Grid setupOverlay;
    Func<Video, string, string, bool> acceptSetupChatDraft;
    Action<Video, VideoReviewMetadata> setupAutomaticDraft;
    /// <summary>
    /// Written fully qualified because it is a Windows Forms type inside a WPF window.
    /// </summary>
    System.Windows.Forms.NotifyIcon backgroundIcon;
    bool exitFromTray, explainedTray;
    Image sidebarMark;
    bool commandReleaseRunning;
    /// <summary>
    /// Defaults to DateTime.MinValue, which is earlier than any real UTC time.
    /// </summary>
    DateTime nextCommandRecoveryUtc;
    Button creditVipShortcut, creditAvatarShortcut;
    Border avatarRing;
    System.Windows.Shapes.Path creditArc;
    DesktopLicense.Reply lastDraftBalance;
    string verifiedBalanceScope;
    bool lastVerifiedVip;
    Task<DesktopLicense.Reply> creditRead;
    string balanceError;
}
}
