/*
 * Gathers the small predicates, key selectors and projections that MainWindow's LINQ queries and
 * event wiring use, plus nested state and view-model classes. Many helpers read window fields such
 * as dashboardPlatform, masterCreator, Wid, boardDraft and boardUsedTimes, so the same call can
 * give a different answer after those fields change. ThemedDialog takes whatever content is
 * assigned to it and wraps it in a themed frame with a header, a close button, rounded clipping
 * and a drop shadow, and it can dim the owner window while open. ButtonProgress lays a thin
 * progress bar over a button through the adorner layer and runs a callback when disposed. Most
 * other nested classes only hold fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace SolleRia {
public partial class MainWindow : Window {
 private static string SupporterCommentKey(SupporterComment c) { return c.Key; }
 /// <summary>
 /// Groups produced by GroupBy are never empty, so First cannot throw here; the newest ObservedUtc
 /// in each key group wins.
 /// </summary>
 private static SupporterComment LatestSupporterComment(System.Linq.IGrouping<string, SupporterComment> g) { return g.OrderByDescending(c => c.ObservedUtc).First(); }
 /// <summary>
 /// "All" admits every connected source; otherwise the platform must match exactly. A disconnected
 /// source is excluded even when its platform matches.
 /// </summary>
 private bool IsShownConnectedSource(AnalyticsSourceData s) { return s.Connected && (dashboardPlatform == "All" || s.Platform == dashboardPlatform); }
 private static DateTime SourceReportingToday(AnalyticsSourceData s) { return AnalyticsData.ReportingToday(s.Platform, DateTime.UtcNow); }
 /// <summary>
 /// Applies the same test as IsShownConnectedSource, under a separate name for the trend chart.
 /// </summary>
 private bool IsShownConnectedTrendSource(AnalyticsSourceData s) { return s.Connected && (dashboardPlatform == "All" || s.Platform == dashboardPlatform); }
 private static DateTime TrendSourceReportingToday(AnalyticsSourceData s) { return AnalyticsData.ReportingToday(s.Platform, DateTime.UtcNow); }
 /// <summary>
 /// Unlike the connected-source filters, a disconnected source still shows if CurrentStudioPeriod
 /// returns a period for its platform.
 /// </summary>
 private bool IsShownStudioSource(AnalyticsSourceData s) { return ((s.Connected || CurrentStudioPeriod(s.Platform) != null) && (dashboardPlatform == "All" || s.Platform == dashboardPlatform)); }
 private static DateTime DailyPointDate(AnalyticsDailyPoint p) { return p.Date; }
 /// <summary>
 /// SpecifyKind only relabels the date as UTC and does not shift the clock value, so a daily point
 /// stays on the same calendar day as an observation.
 /// </summary>
 private static AnalyticsObservation DailyPointObservation(AnalyticsDailyPoint p) { return new AnalyticsObservation { Platform = p.Platform, ObservedUtc = DateTime.SpecifyKind(p.Date, DateTimeKind.Utc), Views = p.Views }; }
 private static double ObservationViews(AnalyticsObservation p) { return p.Views.Value; }
 private static DateTime ObservationTime(AnalyticsObservation p) { return p.ObservedUtc; }
 private static DateTime SameDate(DateTime d) { return d; }
 private static string ObservationPlatform(AnalyticsObservation p) { return p.Platform; }

 /// <summary>
 /// The creator filter passes on "All creators" or an exact workspace id match, and a Facebook
 /// studio confirmation must also exist.
 /// </summary>
 private bool HasFacebookConfirmation(Workspace w) { return (masterCreator == "All creators" || masterCreator == w.Id) && StudioConfirmation(w.Id, "Facebook") != null; }
 /// <summary>
 /// Only "Meta" is renamed; every other platform name passes through unchanged.
 /// </summary>
 private static string PlatformDisplayName(string p) { return p == "Meta" ? "Facebook / Instagram" : p; }
 private bool IsCurrentWorkspace(Workspace w) { return w.Id == Wid; }
 /// <summary>
 /// Render runs after the flag is set so the new flag is reflected on screen.
 /// </summary>
 private void RevealScheduleSources() { showScheduleSources = true; Render(); }
 private static void IgnoreAction() { }
 private void ClearBoardPlans() { BoardChange(boardDraft.ClearPlans, "Click Save cleared plans to finish, or Undo to bring them back."); }
 private void UndoBoardEdit() { BoardChange(() => { boardDraft.Undo(); }, "Local edit undone."); }
 /// <summary>
 /// The new draft is built from saved state and assigned to both the per-workspace dictionary entry
 /// and boardDraft, so both point to the same object. Remote moves are also cleared.
 /// </summary>
 private void DiscardBoardEdits() { BoardChange(() => { boardDrafts[Wid] = boardDraft = new VisualScheduleDraft(state, Wid); ClearVisualRemoteMoves(); }, "Unsaved edits discarded. Showing your saved calendar."); }
 private DateTime WeekDay(int n) { return week.Date.AddDays(n); }
 /// <summary>
 /// A row counts as unsent only when it is unverified, has a null, empty or whitespace RemoteId,
 /// and has status "Prepared" or "Needs attention".
 /// </summary>
 private static bool IsUnsentPlan(ScheduledPost p) { return !p.Verified && string.IsNullOrWhiteSpace(p.RemoteId) && (p.Status == "Prepared" || p.Status == "Needs attention"); }
 private Tuple<ScheduledPost, DateTime> WithDisplayTime(ScheduledPost p) { return Tuple.Create(p, DisplayLocal(p)); }
 /// <summary>
 /// Keying on video id plus display time merges posts of the same video at the same local time into
 /// one card, whatever their platforms.
 /// </summary>
 private static Tuple<string, DateTime> CardKey(Tuple<ScheduledPost, DateTime> x) { return Tuple.Create(x.Item1.VideoId, x.Item2); }
 /// <summary>
 /// Source is null when no video has the key's id, and DisplayTitle then receives null. Platforms
 /// is deduplicated, while Rows keeps every post in the group.
 /// </summary>
 private VisualBoardCard BoardCard(System.Linq.IGrouping<Tuple<string, DateTime>, Tuple<ScheduledPost, DateTime>> g) { var s = Videos.FirstOrDefault(x => x.Id == g.Key.Item1); return new VisualBoardCard { Local = g.Key.Item2, Source = s, Title = DisplayTitle(s), Platforms = g.Select(x => x.Item1.Platform).Distinct().ToList(), Rows = g.Select(x => x.Item1).ToList() }; }
 private static string PlatformKey(string p) { return p; }
 /// <summary>
 /// Value factory that ignores the platform and gives each key its own fresh empty set.
 /// </summary>
 private static HashSet<DateTime> EmptyTimeSet(string p) { return new HashSet<DateTime>(); }
 private bool HasUsedTimesForPost(ScheduledPost r) { return boardUsedTimes.ContainsKey(r.Platform); }
 /// <summary>
 /// Only moves in the current workspace and on platforms already present in boardUsedTimes are
 /// tracked.
 /// </summary>
 private bool IsTrackedMove(BoardMoveRequest m) { return m.Workspace == Wid && boardUsedTimes.ContainsKey(m.Platform); }
 private static string MovePlatformKey(string p) { return p; }
 private static HashSet<DateTime> EmptyMoveTimeSet(string p) { return new HashSet<DateTime>(); }
 /// <summary>
 /// A time group counts as unchanged only when every row is a local plan with no draft edit. One
 /// edited row disqualifies the whole group.
 /// </summary>
 private bool IsUnchangedLocalPlanGroup(System.Linq.IGrouping<DateTime, ScheduledPost> g) { return g.All(r => VisualScheduleDraft.LocalPlan(r) && !boardDraft.IsChanged(r.Id)); }
 private static DateTime CardTime(VisualBoardCard c) { return c.Local; }
 private static DateTime CardLocalTime(VisualBoardCard c) { return c.Local; }
 /// <summary>
 /// The slot must be strictly after the current local time and must also pass CanAddAt, so the
 /// current instant itself is never open.
 /// </summary>
 private bool IsOpenSlot(DateTime t) { return t > LocalNow() && CanAddAt(t); }
 /// <summary>
 /// Any one of these counts as evidence: posted, at least one pending destination, or a destination
 /// with provenance "app-job".
 /// </summary>
 private static bool HasPublishingEvidence(VisualBoardCard c) { return c.Posted || c.PendingDestinations.Count > 0 || c.Destinations.Any(r => r.Provenance == "app-job"); }
 private static DateTime CardSortTime(VisualBoardCard c) { return c.Local; }
 private bool IsOpenDaySlot(DateTime t) { return t > LocalNow() && CanAddAt(t); }
 private static TimeSpan CardTimeOfDay(VisualBoardCard x) { return x.Local.TimeOfDay; }
 private static TimeSpan SameTimeOfDay(TimeSpan x) { return x; }
 /// <summary>
 /// Cards with a source are keyed by video id. A source-less card is keyed by itself (reference
 /// equality), so source-less cards never group together.
 /// </summary>
 private static object CardSourceKey(VisualBoardCard c) { return c.Source == null ? (object)c : c.Source.Id; }
 private bool IsChangedPost(ScheduledPost p) { return boardDraft.IsChanged(p.Id); }
 /// <summary>
 /// Matches Facebook cards that lack platform evidence and have none of their rows edited in the
 /// current draft.
 /// </summary>
 private bool IsUnconfirmedFacebookCard(VisualBoardCard c) { return !c.HasPlatformEvidence && c.Platforms.Contains("Facebook") && !c.Rows.Any(p => boardDraft.IsChanged(p.Id)); }
 private void PlannerTimerTick(object param0, EventArgs param1) { StartPlannerRefresh(false); }
 private void StopPlannerTimer(object param0, EventArgs param1) { plannerTimer.Stop(); }
 /// <summary>
 /// Returns false for every url.
 /// </summary>
 private static bool RejectNavigation(string url) { return false; }
 private static bool IsFacebookItem(WorkspaceScheduleItem r) { return r.Platform == "Facebook"; }
 private static string ItemAccountId(WorkspaceScheduleItem r) { return r.AccountId; }
 private static string BatchAccountId(NativeScheduleBatch b) { return b.AccountId; }
 private static bool HasId(string id) { return !string.IsNullOrEmpty(id); }
 /// <summary>
 /// Setting Handled stops WebView2 from opening the requested window.
 /// </summary>
 private static void BlockNewWindow(object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; }
 /// <summary>
 /// Denies every permission request, whatever the permission kind.
 /// </summary>
 private static void DenyPermission(object s, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e) { e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny; }
 private static void BlockPopupWindow(object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; }
 private static string ScheduleItemAccountId(WorkspaceScheduleItem r) { return r.AccountId; }
 private static string ScheduleItemRemoteId(WorkspaceScheduleItem x) { return x.RemoteId; }
 private static bool IsScheduledItem(WorkspaceScheduleItem x) { return x.Status == "Scheduled"; }
 private static bool IsActiveWindow(Window w) { return w.IsActive; }
 private static string ReleaseDestinationKey(CommandReleaseDestination r) { return ReleaseKey(r.SourceHash, r.Platform); }
 private static bool IsFinishedDestination(CommandReleaseDestination r) { return r.Finished; }
 private static bool IsScheduledInApp(CommandReleaseDestination r) { return r.Status == "Scheduled in MM"; }
 /// <summary>
 /// Same test as IsPendingDestination: unfinished and not marked "Scheduled in MM".
 /// </summary>
 private static bool IsOpenDestination(CommandReleaseDestination r) { return !r.Finished && r.Status != "Scheduled in MM"; }
 private static bool IsPendingDestination(CommandReleaseDestination r) { return !r.Finished && r.Status != "Scheduled in MM"; }
 private static bool IsUnfinishedDestination(CommandReleaseDestination r) { return !r.Finished; }
 /// <summary>
 /// A destination is due when it is in the current workspace, unfinished, not recovery-paused, and
 /// NextCheckUtc is at or before the current UTC time.
 /// </summary>
 private bool IsDueDestination(CommandReleaseDestination r) { return r.WorkspaceId == Wid && !r.Finished && !r.RecoveryPaused && r.NextCheckUtc <= DateTime.UtcNow; }
 /// <summary>
 /// Bundles one tile's hover-preview parts: host grid, poster, media element and path, hover and
 /// open flags, and fallback start and stop callbacks selected through UseFallback.
 /// </summary>
 internal class PreviewState { public Grid Host; public Border Poster; public MediaElement Media; public string Path; public bool Hovered, Opened; public Action StartFallback, StopFallback; public bool UseFallback;
  // What the hovered tile plays (the video's name, or remote metadata), and whether a verification hover runs.
  public string PlaybackSource; public bool VerificationRunning;
 }
 /// <summary>
 /// Library filter state, defaulting to an empty query and the "All platforms" and "All videos"
 /// choices.
 /// </summary>
 sealed class LibraryViewState {
  public string Query = "";
  public string Platform = "All platforms", View = "All videos";
  public int Page;
 }
 /// <summary>
 /// Turns any function into a value converter. ConvertBack throws NotSupportedException, so it
 /// suits only one-way bindings.
 /// </summary>
 sealed class ChoiceVisualConverter : System.Windows.Data.IValueConverter { private readonly Func<object, object> factory; public ChoiceVisualConverter(Func<object, object> value) { factory = value; } public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture) { return factory(value); } public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); } }
 sealed class AnalyticsOption { public string Title { get; set; } public RemoteVideo Video { get; set; } }
 sealed class MasterEntry {
  public string StudioClock, DisplayCopyFileName, StudioOriginalFileName, StudioCoverUrl, PlannerCoverUrl, WorkspaceId, CreatorName, AvatarUrl, Platform, AccountId, RemoteId, Permalink, ObservationKey, Title, Status, Group, Provenance, EarlierReason, DateText;
  public DateTime? Utc;
  public RemoteScheduledPost YouTube;
  public Video LocalVideo;
  public bool Local, Partial, Verified;
  public DateTime ObservedUtc;
 }
 /// <summary>
 /// Flat record of one imported schedule row; Utc is nullable while ObservedUtc always holds a
 /// value.
 /// </summary>
 class ImportedSchedule { public string StudioClock, DisplayCopyFileName, StudioOriginalFileName, StudioCoverUrl, PlannerCoverUrl, ReceiptGroup, Platform, AccountId, AccountName, Id, ObservationKey, Title, Status, Provenance, DateText, Url, EarlierReason; public DateTime? Utc; public DateTime ObservedUtc; public bool Partial, Verified, PublishNow; public RemoteScheduledPost YouTube; }
 sealed class TomorrowTarget { internal ImportedSchedule Row; internal Video Source, Poster; internal string LinkedGroup; }
 sealed class PreviewSizing { public double Height, WidthLimit; public bool FixedStage; }
 /// <summary>
 /// Window that restyles itself as a borderless themed dialog and wraps assigned content unless Tag
 /// is "CustomChrome".
 /// </summary>
 sealed class ThemedDialog : Window {
  private readonly MainWindow app;
  /// <summary>
  /// Guards OnContentChanged against re-entry, since it assigns Content itself, which raises the
  /// override again.
  /// </summary>
  private bool wrapping;
  public bool SuppressOwnerShade { get; set; }
  public bool ShowHeaderBrand { get; set; }
  public string HeaderPlatform { get; set; }
  private Border shade;
  private Grid ownerFrame;
  public ThemedDialog(MainWindow owner, string title, double width, double height) {
   app = owner; ShowHeaderBrand = true; Owner = owner; Title = title; Width = width; Height = height;
   // Fits the size to the owner's work area now, then again once the window handle exists on
   // SourceInitialized.
   UiNotice.FitInitialDialog(this, UiNotice.DialogWorkArea(owner));
   SourceInitialized += delegate { UiNotice.FitInitialDialog(this, UiNotice.DialogWorkArea(Owner)); };
   WindowStartupLocation = WindowStartupLocation.CenterOwner; FontFamily = owner.FontFamily; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize;
   // WPF allows AllowsTransparency only together with WindowStyle.None, which is set on the line
   // above.
   AllowsTransparency = true; Background = Brushes.Transparent;
   // CaptionHeight 44 matches the 44-unit header row built in OnContentChanged, so the header acts
   // as the drag area.
   WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 44, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false });
   // DecorateChoices always runs. The shade is added only when Tag is not "CustomChrome",
   // SuppressOwnerShade is false, and the owner's content is a Grid; it spans two rows of that
   // grid.
   Loaded += delegate { app.DecorateChoices(this); if (Tag as string == "CustomChrome" || SuppressOwnerShade) return; ownerFrame = owner.Content as Grid; if (ownerFrame != null) { shade = new Border { Background = Brushes.Black, Opacity = .24 }; Grid.SetRowSpan(shade, 2); ownerFrame.Children.Add(shade); } };
   // Removes the shade only if Loaded actually added one.
   Closed += delegate { if (ownerFrame != null && shade != null) ownerFrame.Children.Remove(shade); };
   // Escape closes the dialog and is marked handled so it does not travel further.
   KeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); } };
  }
  protected override void OnContentChanged(object oldContent, object newContent) {
   base.OnContentChanged(oldContent, newContent);
   if (wrapping || newContent == null || Tag as string == "CustomChrome") return;
   // Clearing Content first detaches newContent from the window so it can become a child of the
   // new layout grid, because an element can have only one parent.
   wrapping = true; Content = null;
   Grid layout = new Grid { Background = AppearancePreferences.Brush("Surface") };
   layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
   layout.RowDefinitions.Add(new RowDefinition());
   DockPanel header = new DockPanel { Margin = new Thickness(18, 5, 10, 5) };
   // Without this flag, the WindowChrome caption area would swallow clicks on the close button.
   Button close = UiIcons.FocusAction("close", "Close dialog", Close); WindowChrome.SetIsHitTestVisibleInChrome(close, true);
   DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
   // The brand mark appears when ShowHeaderBrand is true or HeaderPlatform is set. The constructor
   // sets ShowHeaderBrand, so callers must clear it before assigning content to hide the mark.
   if (ShowHeaderBrand || HeaderPlatform != null) { FrameworkElement mark = UiNotice.HeaderMark(Title, HeaderPlatform, 26); mark.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(mark, Dock.Left); header.Children.Add(mark); }
   // Binding to Title keeps the header in sync with later title changes, and the tooltip shows the
   // full text when ellipsis trimming cuts it.
   TextBlock titleText = app.Text(Title, 14, app.Ink, true); titleText.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = this }); titleText.TextWrapping = TextWrapping.NoWrap; titleText.TextTrimming = TextTrimming.CharacterEllipsis;
   titleText.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Title") { Source = this });
   titleText.Margin = new Thickness(0, 0, 12, 0); titleText.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(titleText);
   layout.Children.Add(new Border { Child = header, BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(0, 0, 0, 1) });
   UIElement content = newContent as UIElement;
   // UIElements go straight into row 1; anything else is hosted in a ContentPresenter so templates
   // can render it.
   if (content != null) { Grid.SetRow(content, 1); layout.Children.Add(content); }
   else { ContentPresenter hosted = new ContentPresenter { Content = newContent }; Grid.SetRow(hosted, 1); layout.Children.Add(hosted); }
   // The clip is rebuilt on every resize so the rounded 8-unit corners match the outer border's
   // CornerRadius.
   layout.SizeChanged += delegate { layout.Clip = new RectangleGeometry(new Rect(0, 0, layout.ActualWidth, layout.ActualHeight), 8, 8); };
   // The 8-unit margin inside the transparent window leaves room for the drop shadow to render.
   Content = new Border { Child = layout, Background = AppearancePreferences.Brush("Surface"), Margin = new Thickness(8), CornerRadius = new CornerRadius(8), BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(1), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = .15 } };
   wrapping = false;
  }
 }
 /// <summary>
 /// Each row gets its own OperationId; the "N" format gives 32 hex digits without hyphens.
 /// </summary>
 sealed class InstagramReviewRow { public Video Source; public CheckBox Selected, NativeReview, AnotherCopy; public TextBox Target, Caption; public string OperationId = Guid.NewGuid().ToString("N"); }
 sealed class StudioReturnCheck {
  public string Workspace, Scope;
  public DateTime Expires, Due;
  public int Attempts;
  public bool Returned;
 }
 sealed class StudioBadgeWatch {
  public string OpenId, Username;
  public HashSet<string> PreviousPosts;
  public DateTime ExpiresUtc;
  public int Checks;
 }
 sealed class RetainedLibraryCard : StackPanel { public string SourceKey; public Action<InboxVideoCoverage, bool> Update; public Action<InboxVideoCoverage> ShowPreviousBadges; }
 /// <summary>
 /// Immutable command entry whose fields are set once in the constructor; Open receives the window
 /// and a string when invoked.
 /// </summary>
 sealed class CommandCard { public readonly string Icon, Label, Description; public readonly Action<MainWindow,string> Open; public readonly bool Featured; public CommandCard(string icon, string label, string description, Action<MainWindow,string> open, bool featured = false) { Icon = icon; Label = label; Description = description; Open = open; Featured = featured; } }
 /// <summary>
 /// When the button has no adorner layer, nothing is drawn, but Dispose still calls onDone. Arrange
 /// draws a 3-unit bar inset 4 units from each side and bottom. For a 120×32 button, the bar sits
 /// at (4,28) with width 112, and Math.Max keeps tiny buttons from getting negative sizes.
 /// </summary>
 sealed class ButtonProgress : System.Windows.Documents.Adorner, IDisposable { private readonly ProgressBar meter; private readonly System.Windows.Documents.AdornerLayer layer; private readonly Action onDone; public ButtonProgress(Button button, ProgressBar progress, Action finished) : base(button) { meter = progress; onDone = finished; IsHitTestVisible = false; AddVisualChild(meter); layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(button); if (layer != null) layer.Add(this); } protected override int VisualChildrenCount { get { return 1; } } protected override System.Windows.Media.Visual GetVisualChild(int i) { return meter; } protected override Size MeasureOverride(Size available) { meter.Measure(available); return AdornedElement.RenderSize; } protected override Size ArrangeOverride(Size size) { meter.Arrange(new Rect(4, Math.Max(0, size.Height - 4), Math.Max(0, size.Width - 8), 3)); return size; } public void Dispose() { if (layer != null) layer.Remove(this); onDone(); } }
 /// <summary>
 /// TimeLabel uses the studio clock label for date-only items and "h:mm tt" otherwise. For example,
 /// 14:05 becomes "2:05 PM", with the AM/PM designator depending on the current culture.
 /// </summary>
 sealed class MonthItem { public DateTime Local; public bool DateOnly; public string Title, Creator, Avatar, Status, WorkspaceId, StudioClock; public List<string> Platforms; public Func<double, UIElement> Preview; public Action Open; public string TimeLabel { get { return DateOnly ? MainWindow.StudioClockLabel(StudioClock) : Local.ToString("h:mm tt"); } } }
 // Holds state between the trend chart's mouse events. Coordinates
 // are WPF units in the chart canvas space, matching the crosshair.
 sealed partial class DashboardTrendInteraction {
  public DateTime Start, End;
  public bool Daily;
  public double Maximum, Left, Bottom, Top;
  /// <summary>
  /// Crosshair and Callout are single shared visuals that the mouse handlers reposition rather than
  /// recreate.
  /// </summary>
  public Line Crosshair;
  public Border Callout;
 }
}
}
