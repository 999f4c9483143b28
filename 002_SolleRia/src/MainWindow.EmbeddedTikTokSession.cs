/*
 * Holds nested helper types for MainWindow's dashboard trend, visual board calendar, calendar
 * refresh and scheduler picker, plus a session that shows TikTok Studio in a dialog. The session
 * is built with a workspace and account, then Open shows the dialog, gets a WebView2 environment
 * if none was passed, creates a restricted page, loads the Studio content queue and polls it until
 * it reads the signed-in creator. Every step goes through Check, which throws once the linked
 * token is cancelled, the session is disposed or the app's active workspace changes. Closing the
 * dialog disposes the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using WinForms = System.Windows.Forms;

namespace SolleRia
{
    public partial class MainWindow : System.Windows.Window
    {
        private sealed partial class DashboardTrendInteraction
        {
            public List<AnalyticsObservation> Points = new List<AnalyticsObservation>();
            public List<DateTime> Dates = new List<DateTime>();
            /// <summary>
            /// Starts at -1, outside any index of Points, so no point counts as selected at first.
            /// </summary>
            public int Selected = -1;
            public readonly List<Ellipse> Markers = new List<Ellipse>();
        }

        private sealed class VisualBoardCard
        {
            public DateTime Local;
            public Video Source;
            public Video PosterSource;
            public string Title;
            public List<ScheduledPost> Rows = new List<ScheduledPost>();
            public List<VisualBoardCard> Parts;
            public List<string> Platforms = new List<string>();
            public List<string> ConfirmedPlatforms = new List<string>();
            public List<string> PlatformProof = new List<string>();
            public List<ImportedSchedule> Destinations = new List<ImportedSchedule>();
            public List<CommandReleaseDestination> PendingDestinations = new List<CommandReleaseDestination>();
            public bool Posted;
            /// <summary>
            /// True only when something is pending and no platform is listed, so an empty
            /// PendingDestinations gives false even with no platforms.
            /// </summary>
            public bool PendingOnly { get { return PendingDestinations.Count > 0 && Platforms.Count == 0; } }
            public bool PastTimeToCheck(DateTime localNow)
            {
                // All four conditions must hold. For example, a card due 10:00 with one
                // destination, not posted, checked at 10:05, is true; any destination with
                // PublishNow set makes it false.
                return HasPlatformEvidence &&
                    !Posted &&
                    Local <= localNow &&
                    !Destinations.Any(r => r.PublishNow);
            }
            /// <summary>
            /// Either a destination or a proof entry counts, so a card without both never reaches
            /// PastTimeToCheck's true case.
            /// </summary>
            public bool HasPlatformEvidence { get { return Destinations.Count > 0 || PlatformProof.Count > 0; } }
            public Func<double, UIElement> Preview;
            public Action Details;
            public Action LinkSource;
            public Action ManageTikTok;
            public Action<DateTime> MoveRemote;
        }

        private sealed class VisualBoardDrag
        {
            public string Workspace;
            public VisualBoardCard Card;
            public bool Copy;
        }

        private sealed class CalendarRefreshState
        {
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public int Percent;
            /// <summary>An intentional Cancel request, not inferred from an exception alone.</summary>
            public bool CancelledByUser;
            public Window Dialog;
            public Action<int> UpdateDialog;
            public Action<string, Action, string> FinishDialog;
        }

        internal sealed class SchedulerPickerItem
        {
            public Video Source;
            public MetaObservedPost Post;
            public long? Views;
            public string Key
            {
                get
                {
                    return Source != null ? "file:" + Source.Id :
                        "post:" + Post.Platform + ":" + Post.AccountId + ":" + Post.Id;
                }
            }
        }

        internal sealed class SchedulerPickerRows
        {
            public List<SchedulerPickerItem> Items;
            public string Heading;
            public string Detail;
        }

        private sealed class SchedulerPickerList : ListBox
        {
            public Func<SchedulerPickerItem, UIElement> BuildRow;
            protected override void PrepareContainerForItemOverride(System.Windows.DependencyObject element, object item)
            {
                base.PrepareContainerForItemOverride(element, item);
                // Stretch lets the row fill the list width. The built row replaces the item as
                // content, so BuildRow must be assigned before items are shown, and each item must
                // be a SchedulerPickerItem or the cast throws.
                var container = (ListBoxItem)element;
                container.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                container.Content = BuildRow((SchedulerPickerItem)item);
            }
        }

        private sealed partial class EmbeddedTikTokSession : IDisposable
        {
            /// <summary>
            /// Passes Allowed, since its path is /tiktokstudio/content.
            /// </summary>
            private const string queueUrl = "https://www.tiktok.com/tiktokstudio/content";
            private readonly MainWindow app;
            private readonly Window window;
            private CoreWebView2Environment environment;
            private readonly CancellationTokenSource lifetime;
            private readonly Grid pages = new Grid();
            /// <summary>
            /// Keyed by the GUID string that NewPage returns; PageId picks the entry that Core
            /// exposes.
            /// </summary>
            private readonly Dictionary<string, WebView2> views = new Dictionary<string, WebView2>();
            private readonly string workspace;
            private readonly string account;
            private readonly string dataRoot;
            private readonly Action<CoreWebView2> configurePage;
            /// <summary>
            /// Raises the serializer's length limit to 16 × 1024 × 1024 = 16,777,216 characters for
            /// page script results.
            /// </summary>
            private readonly JavaScriptSerializer json
                = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            private Process worker;
            private StreamWriter writer;
            private string authorizedFile;
            private bool disposed;
            private bool executing;

            public string PageId { get; private set; }
            public CancellationToken Token { get; private set; }
            public CoreWebView2 Core { get { return views[PageId].CoreWebView2; } }

            public EmbeddedTikTokSession(MainWindow app, Window owner, string workspace,
                string account, CancellationToken token,
                CoreWebView2Environment environment = null,
                Action<CoreWebView2> configurePage = null,
                string dataRoot = null)
            {
                this.app = app;
                this.workspace = workspace;
                this.account = account;
                this.environment = environment;
                this.configurePage = configurePage;
                this.dataRoot = dataRoot ?? System.IO.Path.Combine(Store.DataDirectory, "browser-profiles");
                // Linked, so cancelling the caller's token or calling Dispose both cancel Token.
                lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
                Token = lifetime.Token;
                // Width is the app width minus 48, clamped to 450..1040: a 1200 wide app gives
                // 1152, capped to 1040; a 400 wide app gives 352, raised to 450.
                window = app.Dialog("TikTok Studio · @" + account,
                    Math.Min(1040, Math.Max(450, app.ActualWidth - 48)), 700);
                // An owner is set only when it is visible.
                if (owner != null && owner.IsVisible) window.Owner = owner;
                var panel = new DockPanel { Margin = new Thickness(12) };
                var note = app.Text("Reviewing the TikTok Studio queue for @" + account, 13,
                    app.Ink, true);
                note.Margin = new Thickness(0, 0, 0, 8);
                DockPanel.SetDock(note, Dock.Top);
                panel.Children.Add(note);
                panel.Children.Add(pages);
                window.Content = panel;
                window.Closed += (s, e) => Dispose();
            }

            private void Check()
            {
                Token.ThrowIfCancellationRequested();
                // The token is checked first, so cancellation surfaces as its own exception before
                // the disposed or workspace test.
                if (disposed || app.Wid != workspace)
                    throw new OperationCanceledException("The creator workspace changed.");
            }

            public static bool Allowed(string url)
            {
                Uri uri;
                return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                    uri.Scheme == "https" && uri.Host == "www.tiktok.com" &&
                    uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
                    (Regex.IsMatch(uri.AbsolutePath, @"\A/tiktokstudio/(?:content|upload)/?\z") ||
                        Regex.IsMatch(uri.AbsolutePath,
                            @"\A/@[A-Za-z0-9._]{2,24}/video/[0-9]{10,30}/?\z"));
            }

            public async Task Open()
            {
                Check();
                window.Show();
                // A passed environment is reused; otherwise one is fetched for this workspace.
                if (environment == null)
                    environment = await app.StudioEnvironmentAsync(workspace, "TikTok");
                PageId = await NewPage();
                await NavigateFixedPage(Core, queueUrl);
                // Up to 40 polls, 250 ms apart, gives roughly ten seconds plus script time before
                // the sign-in error.
                for (int i = 0; i < 40; i++)
                {
                    Check();
                    // The script collects same-origin header menu links of the form /@handle. It
                    // returns the lowercased handle if exactly one exists and '!ambiguous' if
                    // several do. Otherwise it clicks the closed account header button once,
                    // marking it with data-mm-review-opened so later polls don't click again, and
                    // returns an empty string.
                    string current = await MainWindow.ReadStudioDocument(Core,
                        @"(()=>{
                const anchors=[...document.querySelectorAll('a[data-tt=""Header_NewHeader_TUXMenuItem""][href]')];
                const owners=new Set(anchors.filter(a=>a.origin===location.origin).map(a=>/^\/@([\w.]{2,24})\/?$/.exec(a.pathname)).filter(Boolean).map(m=>m[1].toLowerCase()));
                if(owners.size===1)return [...owners][0];
                if(owners.size>1)return '!ambiguous';
                const b=document.querySelector('button[data-tt=""Header_NewHeader_Clickable""][aria-haspopup=""dialog""]');
                if(b && b.getClientRects().length && b.getAttribute('aria-expanded')==='false' && !b.dataset.mmReviewOpened){b.dataset.mmReviewOpened='1';b.click();}
                return '';
            })()");
                    // The script result arrives JSON-encoded, so it is decoded to a plain string
                    // here.
                    string observed = json.Deserialize<string>(current);
                    if (!string.IsNullOrEmpty(observed))
                    {
                        // Any non-empty reading other than the account, such as '!ambiguous',
                        // throws instead of retrying.
                        if (observed != account)
                            throw new InvalidOperationException(
                                "The signed-in TikTok creator differs from @" + account +
                                ". Check Accounts in MM.");
                        // Closes the menu the poll opened, found by its marker attribute, and only
                        // if it is still expanded.
                        await MainWindow.ReadStudioDocument(Core,
                            @"(()=>{const b=document.querySelector('button[data-mm-review-opened]');if(b && b.getAttribute('aria-expanded')==='true')b.click();})()");
                        return;
                    }
                    await Task.Delay(250, Token);
                }
                throw new InvalidOperationException(
                    "Open TikTok in MM’s Accounts page and sign in as @" + account +
                    " before reviewing this action.");
            }

            private async Task<string> NewPage()
            {
                Check();
                // Caps the session at 12 pages.
                if (views.Count >= 12) throw new InvalidOperationException("TikTok opened too many review pages.");
                // The view is disabled and ignores focus and hit testing, so the user can watch
                // the page but not interact with it.
                var view = new WebView2 { Focusable = false, IsHitTestVisible = false, IsEnabled = false };
                string id = Guid.NewGuid().ToString();
                // Registered before initialisation, so Dispose still releases the view if
                // EnsureCoreWebView2Async fails or the next Check throws.
                views.Add(id, view);
                pages.Children.Add(view);
                await view.EnsureCoreWebView2Async(environment);
                // The await may span a cancel or workspace change, so state is checked again
                // before the core is used.
                Check();
                var core = view.CoreWebView2;
                // Host objects, web messages, dev tools and default context menus are all turned
                // off before any handler is attached.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                // Pop-ups are swallowed, downloads cancelled, and any navigation that Allowed
                // rejects is cancelled.
                core.NewWindowRequested += (s, e) => { e.Handled = true; };
                core.DownloadStarting += (s, e) => { e.Cancel = true; };
                core.NavigationStarting += (s, e) =>
                {
                    if (!Allowed(e.Uri)) e.Cancel = true;
                };
                // Runs after the restrictions, so a caller can add handlers but starts from a
                // locked page.
                if (configurePage != null) configurePage(core);
                return id;
            }

            private static string Field(Dictionary<string, object> obj, string field)
            {
                object value;
                // Gives null for a null object, a missing key or a non-string value.
                return obj != null && obj.TryGetValue(field, out value) ?
                    value as string : null;
            }

            private void StopWorker()
            {
                if (worker != null)
                {
                    // The InvalidOperationException from HasExited or Kill on a process with no
                    // running instance is ignored.
                    try { if (!worker.HasExited) worker.Kill(); }
                    catch (System.InvalidOperationException) { }
                }
            }

            public void Dispose()
            {
                // The flag is set first, so pending tasks fail Check, and the window's Closed
                // handler calling back in returns at once.
                if (disposed) return;
                disposed = true;
                lifetime.Cancel();
                StopWorker();
                foreach (WebView2 view in views.Values)
                {
                    view.Dispose();
                }
                views.Clear();
                // Closing here raises Closed, which re-enters Dispose and returns early on the
                // flag.
                if (window.IsVisible) window.Close();
                if (worker != null) worker.Dispose();
                // The token source is disposed last, after everything that might still observe it.
                lifetime.Dispose();
            }
        }
    }
}
