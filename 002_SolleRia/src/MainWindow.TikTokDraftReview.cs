/*
 * Runs the TikTok release flow for the main window: it checks posting access and video length,
 * shows a review dialog, and turns the approved choices into a locally queued job.
 * QueryReviewedTikTokCreator reads the creator's info through MetaOperation, checks the account
 * and the duration, and then passes the creator, identity and duration to
 * ShowTikTokScheduleReview. In that dialog, a single update closure decides whether Save is
 * enabled. Save builds a TikTokPostRequest, queues it, logs it and saves state; for a post-now
 * release it then runs the jobs and opens the job list. ShowTikTokJobs lists the queued jobs with
 * cancel and recheck actions, and ReadTikTokPrivacy only displays the privacy values the account
 * returns. Each step captures Wid at the start and compares it again after awaits, so a result
 * that arrives after a workspace switch is dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SolleRia {
public partial class MainWindow : Window {
 /// <summary>
 /// Returns silently when busy, in demonstration mode or given no video. A failed remote read, a
 /// mismatched account or an overlong video is reported through PublishingAttention, and no dialog
 /// opens. For example, a 185-second video against a MaxDurationSeconds of 180 throws inside the
 /// try and ends here.
 /// </summary>
 async Task QueryReviewedTikTokCreator(Video source, DateTime? suggestedTargetUtc, bool postNow, string expectedAccount) {
  if(busy || demo || source == null) return;
  string workspace = Wid;
  var client = TikTokClient();
  var identity = client.GetIdentity(workspace);
  // Without a connected identity, no remote call is made and the user is only prompted to connect.
  if(identity == null) { PublishingAttention(this, "TikTok", "Connect TikTok", "Connect your TikTok account to review this release."); return; }
  TikTokCreatorInfo reviewedCreator = null;
  double reviewedDuration = 0;
  try {
   // The delegate reads a publishing grant with the supplied token and then queries creator info
   // with the connected identity's OpenId; it requests only account data.
   var creator = await MetaOperation("Check TikTok posting access", "Reading the current creator, privacy choices and posting limits. No video is sent.",
     async token => {
      var grant = await client.GetPublishingGrantAsync(workspace, token);
      var transport = new MetaBrokerHttpTransport();
      var service = new TikTokPublishingService(workspace, identity.OpenId, transport, new TikTokBinaryTransport());
      return await service.QueryCreatorAsync(grant, token);
     }, null, "TikTok");
   // A null result or a workspace switch during the await ends the flow without any message.
   if(creator == null || Wid != workspace) return;
   reviewedCreator = creator;
   // A null expectedAccount skips the account check; otherwise the creator just read must match
   // the account recorded for the release.
   if(expectedAccount != null && !TikTokPublishedAccountProof.MatchesCreator(expectedAccount, workspace, identity, creator))
    throw new InvalidOperationException("This release belongs to another TikTok account. Select the original creator before reviewing it.");
   // The duration read cannot be cancelled, so the workspace is checked again once it finishes.
   double duration = await TikTokSourceDuration(source, CancellationToken.None);
   reviewedDuration = duration;
   if(Wid != workspace) return;
   // The comparison is strict, so a video exactly at the limit passes.
   if(duration > creator.MaxDurationSeconds) throw new InvalidOperationException("This video exceeds TikTok's current maximum duration for this account.");
  } catch(Exception ex) { PublishingAttention(this, "TikTok", "TikTok posting access", ex.Message); return; }
  // Reached only when the try completed without returning, so reviewedCreator is not null here.
  ShowTikTokScheduleReview(source, reviewedCreator, identity, reviewedDuration, suggestedTargetUtc, postNow);
 }

 /// <summary>
 /// Builds a non-modal dialog whose controls are wired together through closures over local
 /// variables. The exception for an account with no selectable privacy option is thrown before any
 /// window exists and is not caught in this method.
 /// </summary>
 void ShowTikTokScheduleReview(Video source, TikTokCreatorInfo creator, TikTokAccountIdentity identity,
   double duration, DateTime? suggestedTargetUtc, bool postNow) {
  string workspace = Wid;
  // Made once per dialog, so every Save attempt from the same dialog carries the same OperationId.
  string reviewOperation = Guid.NewGuid().ToString("N");
  // The window can grow with its content, up to 48 pixels less than the work area height.
  var w = new Window { Title = "Review TikTok draft", Width = 640, SizeToContent = SizeToContent.Height, MinHeight = 600, MaxHeight = SystemParameters.WorkArea.Height - 48,
                       WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = PanelBg, ResizeMode = ResizeMode.CanResizeWithGrip,
                       FontFamily = new System.Windows.Media.FontFamily("Segoe UI") };
  var root = new Grid { Margin = new Thickness(26)};
  root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star)});
  root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto});
  string zone = WorkspaceTimeZone(state.SettingsFor(Wid));
  // Seeds the time field with the suggested time, or with Engine.Now when there is none, formatted
  // in the workspace's time zone.
  var target = new TextBox { Text = FormatUser(suggestedTargetUtc ?? Engine.Now(state, Wid), zone), MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center};
  var timing = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,8)};
  // The Post now / Schedule radios are created only when postNow was requested, and the timing row
  // built further down is added only in that case.
  var an = postNow ? new RadioButton { Content = "Post now", IsChecked = true } : null;
  if(an != null) {
   timing.Children.Add(an);
   timing.Children.Add(new RadioButton { Content = "Schedule", Margin = new Thickness(16,0,0,0)});
  }
  // Follows the shown Post now / Schedule choice; the job's PublishNow and target are read from it.
  var now = new CheckBox { Content = "Post as soon as TikTok accepts", IsChecked = postNow, Visibility = Visibility.Collapsed};
  // The caption starts as the video title; a blank caption keeps Save disabled.
  var caption = new TextBox { Text = source.Title, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto};
  var privacy = new ComboBox { MinHeight = 34, Margin = new Thickness(0,8,0,0)};
  Style disclosureStyle = null;
  // The style lookup is guarded for a missing Application; a null style leaves the default check
  // box look.
  if(Application.Current != null) disclosureStyle = Application.Current.TryFindResource("NoWindowDrag") as Style;
  bool privacySelected = false;
  // Only Permitted values are listed, and values that are not Selectable appear disabled. For
  // example, if one value is permitted but not selectable and the other is not permitted, the list
  // holds one disabled item, privacySelected stays false, and the next check throws.
  foreach(string value in creator.PrivacyOptions) if(TikTokPrivacyPolicy.Permitted(value)) {
   privacy.Items.Add(new ComboBoxItem { Content = TikTokPrivacyPolicy.Label(value), Tag = value, IsEnabled = TikTokPrivacyPolicy.Selectable(value)});
   privacySelected = privacySelected || TikTokPrivacyPolicy.Selectable(value);
  }
  if(!privacySelected) throw new InvalidOperationException("This account does not expose a publicly selectable privacy option.");
  // The automation name is set separately because the content is a TextBlock, not a plain string.
  var disclosure = new CheckBox { Style = disclosureStyle, Content = new TextBlock { Text = "Every fact above is accurate for this exact video.", TextWrapping = TextWrapping.Wrap, FontSize = 12,
    Foreground = Ink}, Margin = new Thickness(0,12,0,0), FontSize = 12, Foreground = Ink, HorizontalContentAlignment = HorizontalAlignment.Stretch };
  System.Windows.Automation.AutomationProperties.SetName(disclosure, "Every fact above is accurate for this exact video");
  // Factory for the wrapping check boxes used throughout the dialog; each one gets its label as
  // its automation name for the same reason as the disclosure box.
  Func<string,bool,CheckBox> option = (label, value) => { var checkbox = new CheckBox { Style = disclosureStyle, Content = new TextBlock {Text = label, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Ink}, IsChecked = value,
    FontSize = 12, Foreground = Ink, Margin = new Thickness(0,3,0,3), HorizontalContentAlignment = HorizontalAlignment.Stretch};
   System.Windows.Automation.AutomationProperties.SetName(checkbox, label); return checkbox; };
  // Checking this reveals the brand choices and hides the timing row.
  var commercial = option("Your video could be about a brand, a third party, or both. Your video will be labeled “Promotional content”.", false);
  var ownBrand = option("I am promoting myself or my own brand.", false);
  var paidBrand = option("I am promoting a third party brand.", false);
  var brandOptions = new StackPanel { Margin = new Thickness(18,-4,0,2), Visibility = Visibility.Collapsed};
  brandOptions.Children.Add(ownBrand);
  brandOptions.Children.Add(paidBrand);
  var commercialNotice = new TextBlock { Margin = new Thickness(18,2,0,10), Foreground = Brush(0xc47a1f), FontSize = 11, TextWrapping = TextWrapping.Wrap };
  // Capacity, consent and rights must all be checked before Save is enabled; anotherCopy is only
  // copied onto the request.
  var capacity = option("This account can create this video and the application will wait at the selected minute.", false);
  var consent = option("I chose this exact video, reviewed the TikTok form and authorize one upload now. The application will not retry automatically.", false);
  var anotherCopy = option("I understand another manually selected copy of this video may exist; TikTok may not recognize it as a duplicate.", false);
  var rights = option("I own these rights, or I am authorized to upload it to this account.", false);
  var saveText = new TextBlock { Text = postNow ? "Post to TikTok now" : "Schedule TikTok post", FontSize = 14, FontWeight = FontWeights.SemiBold};
  // Starts disabled; only update turns it on.
  var save = new Button { Content = saveText, MinWidth = 190, Height = 42, Padding = new Thickness(18, 10, 18, 9), IsEnabled = false};
  var close = new Button { Content = "Cancel", Style = (Style)FindResource("Ghost"), Height = 42, Padding = new Thickness(16, 10, 16, 9) };
  var status = new TextBlock { Foreground = Ash, Margin = new Thickness(0,10,0,0), TextWrapping = TextWrapping.Wrap };
  // These handlers are attached before the update handlers for the same box, so the timing row is
  // hidden before update runs.
  commercial.Checked += (_,__) => { timing.Visibility = Visibility.Collapsed; target.IsEnabled = false; }; commercial.Unchecked += (_,__) => { timing.Visibility = Visibility.Visible; target.IsEnabled = true; };
  var preferenceSummary = new TextBlock { Foreground = Ash, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10), Visibility = Visibility.Collapsed };
  var comments = option("Allow comments", true); var duet = option("Allow Duet", true); var stitch = option("Allow Stitch", true); var ai = option("This came from AI", false);
  // Reads choice.Tag without a null check, so callers must make sure an audience is selected
  // first, as rememberPreferences does.
  Func<TikTokReviewPreferences> currentPreferences = () => { ComboBoxItem choice = privacy.SelectedItem as ComboBoxItem; return new TikTokReviewPreferences {
    Privacy = Convert.ToString(choice.Tag), Comments = comments.IsChecked == true, Duet = duet.IsChecked == true, Stitch = stitch.IsChecked == true, AiGenerated = ai.IsChecked == true }; };
  // Writes the current choices into the workspace settings and saves them. If Save throws, the
  // previous value is put back, so what is in memory matches what was last saved, and the error is
  // shown in the summary. It does nothing if the workspace has changed.
  Action rememberPreferences = () => { if(Wid != workspace) return; ComboBoxItem choice = privacy.SelectedItem as ComboBoxItem; if(choice == null) { preferenceSummary.Text = "Choose an audience before saving your preferences."; preferenceSummary.Visibility = Visibility.Visible; return; }
    var values = currentPreferences(); var settings = state.SettingsFor(workspace); var previous = settings.TikTokReview;
    try { settings.TikTokReview = values; Save(); preferenceSummary.Text = "Saved TikTok preferences · " + values.Summary(); } catch(Exception ex) { settings.TikTokReview = previous; preferenceSummary.Text = "Could not save preferences. " + ex.Message; }
    preferenceSummary.Visibility = Visibility.Visible;
   };
  // Declared as null first so the closures can refer to each other. The declaration block is
  // created further down, so rebuildDeclaration must not run before then.
  Action update = null; Action rebuildDeclaration = null;
  bool updating = false;
  TextBlock declaration = null;
  // Rebuilds the agreement text from scratch on each call; the branded-content policy link is
  // included only when both the commercial box and the third-party brand box are checked.
  rebuildDeclaration = () => {
   declaration.Inlines.Clear();
   declaration.Inlines.Add(new Run("By posting, you agree to TikTok's "));
   if(commercial.IsChecked == true && paidBrand.IsChecked == true) { var business=new Hyperlink(new Run("Branded Content Policy")); business.Click+=(_,__)=>OpenUrl("https://www.tiktok.com/legal/page/global/bc-policy/en"); declaration.Inlines.Add(business); declaration.Inlines.Add(new Run(" and ")); }
   var music=new Hyperlink(new Run("Music Usage Confirmation")); music.Click+=(_,__)=>OpenUrl("https://www.tiktok.com/legal/page/global/music-usage-confirmation/en");
   declaration.Inlines.Add(music);
   declaration.Inlines.Add(new Run(".")); };
  // The updating flag makes any nested call, raised by the control changes made inside, return at
  // once; finally clears the flag even if a step throws.
  update = () => { if(updating) return; updating=true;try {
    bool brand = commercial.IsChecked == true, paid = brand && paidBrand.IsChecked == true, own = brand && ownBrand.IsChecked == true;
    // privatePaid is true when the selected audience is SELF_ONLY.
    var choice = privacy.SelectedItem as ComboBoxItem; bool privatePaid = choice != null && Convert.ToString(choice.Tag) == "SELF_ONLY";
    brandOptions.Visibility = brand ? Visibility.Visible : Visibility.Collapsed;
    // Private audience and paid branding exclude each other in both directions. An already
    // selected SELF_ONLY item stays selected, so the save gate also checks the pair.
    paidBrand.IsEnabled = !privatePaid; paidBrand.Opacity = privatePaid ? .5 : 1;
    paidBrand.ToolTip = privatePaid ? "Branded content visibility cannot be set to private." : "Promotes another brand or a third party.";
    foreach(ComboBoxItem item in privacy.Items) if(Convert.ToString(item.Tag) == "SELF_ONLY") { item.IsEnabled = !paid; item.ToolTip = paid ? "Branded content visibility cannot be set to private." : null; }
    // Example: commercial checked with neither brand box checked gives the prompt. Paid brand
    // gives the paid-partnership label even if own brand is also checked. Own brand alone gives
    // the promotional label.
    commercialNotice.Text = !brand ? "" : !paid && !own ? "You need to indicate if your content promotes yourself, a third party, or both."
     : paid ? "Your video will be labeled as 'Paid partnership'." : "Your video will be labeled as 'Promotional content'.";
    rebuildDeclaration();
    // Null when the text does not parse, which fails the timing check unless posting now.
    DateTime? editableTarget = ReadTimingField(target.Text);
    save.Content = now.IsChecked == true ? "Post to TikTok now" : "Schedule TikTok post";
    // Posting now skips the time check. Otherwise the parsed time must pass Engine.IsPostingSlot.
    // An audience is also required, commercial content must name a brand type, paid content cannot
    // be private, the three permission boxes must be checked and the caption must not be blank.
    bool timingOk = now.IsChecked == true || (editableTarget.HasValue && Engine.IsPostingSlot(editableTarget.Value)); save.IsEnabled = timingOk && choice != null && (!brand || paid || own) && (!paid||!privatePaid) && rights.IsChecked == true && capacity.IsChecked == true && consent.IsChecked == true && !string.IsNullOrWhiteSpace(caption.Text);
    // A timing problem takes priority over the missing brand-type hint; otherwise no tooltip is
    // shown.
    save.ToolTip = !timingOk ? "Choose a five-minute posting time, such as 7:00, 7:05 or 7:10." : (brand && !paid && !own) ? "You need to indicate if your content promotes yourself, a third party, or both." : null;
   } finally { updating = false; } };
  now.Checked += (_,__) => update(); now.Unchecked += (_,__) => update();
  target.TextChanged += (_,__) => update(); caption.TextChanged += (_,__) => update(); privacy.SelectionChanged += (_,__) => update(); disclosure.Checked += (_,__) => update();
  // The interaction boxes persist preferences instead of calling update, because they do not
  // affect whether Save is enabled.
  comments.Checked += (_,__)=>rememberPreferences(); comments.Unchecked += (_,__)=>rememberPreferences(); duet.Checked += (_,__)=>rememberPreferences(); duet.Unchecked += (_,__)=>rememberPreferences();
  stitch.Checked += (_,__)=>rememberPreferences(); stitch.Unchecked += (_,__)=>rememberPreferences(); ai.Checked += (_,__)=>rememberPreferences(); ai.Unchecked += (_,__)=>rememberPreferences();
  // Unchecking commercial also clears the rights confirmation, so it has to be given again.
  commercial.Checked += (_,__)=>update(); commercial.Unchecked += (_,__)=> { rights.IsChecked=false;update(); }; ownBrand.Checked += (_,__)=>update(); ownBrand.Unchecked += (_,__)=>update(); paidBrand.Checked += (_,__)=>update(); paidBrand.Unchecked += (_,__)=>update(); capacity.Checked += (_,__)=>update(); consent.Checked += (_,__)=>update(); anotherCopy.Checked += (_,__)=>update(); rights.Checked += (_,__)=>update();
  // Checks the state again at click time instead of relying on the button's enabled state. The
  // confirmation flags on the request are set to true because the checks above have just required
  // them. A post-now job is stamped with the current UTC time; a scheduled one converts the typed
  // text from the workspace zone.
  save.Click += async (_,__) => {
   try {
    if(demo) throw new InvalidOperationException("Demonstration mode cannot queue or publish videos.");
    if(Wid != workspace) throw new InvalidOperationException("The creator workspace changed.");
    var choice = privacy.SelectedItem as ComboBoxItem;
    bool brand = commercial.IsChecked == true, paid = brand && paidBrand.IsChecked == true, own = brand && ownBrand.IsChecked == true;
    // These repeat the save gate's conditions except timing and caption.
    if(choice == null || rights.IsChecked != true || capacity.IsChecked != true || consent.IsChecked != true || (brand && !paid && !own) || (paid && Convert.ToString(choice.Tag) == "SELF_ONLY")) throw new InvalidOperationException("Choose privacy, finish content disclosure and approve the TikTok policy agreement and release.");
    string operation = reviewOperation;
    var request = new TikTokPostRequest { OperationId = operation, WorkspaceId = workspace, OpenId = identity.OpenId, Source = CopyReviewSource(source), Caption = caption.Text,
     PrivacyLevel = Convert.ToString(choice.Tag), DisableComment = comments.IsChecked != true, DisableDuet = duet.IsChecked != true, DisableStitch = stitch.IsChecked != true,
     AiGenerated = ai.IsChecked == true, BrandContentToggle = paid, BrandOrganicToggle = own, CommercialContentReviewed = true, MusicUsageConfirmed = true, ExplicitPostingConsent = true,
     AnotherCopyAcknowledged = anotherCopy.IsChecked == true, DuplicateReviewConfirmed = true,
     CapacityReviewConfirmed = true, ApplicationSchedulingAcknowledged = true,
     PublishNow = now.IsChecked == true,
     TargetUtc = now.IsChecked == true ? DateTime.UtcNow : Engine.ToUtc(target.Text.Trim(), zone), DurationSeconds = duration };
    // Queuing runs on a thread-pool thread; the returned job's status decides the next step.
    TikTokLocalJob queued = await Task.Run(() => TikTokJobs().QueueReviewed(request, DateTime.UtcNow, zone));
    Store.Log(state, "TikTok app job saved for @" + creator.Username + "; no upload sent yet.", workspace);
    // State is saved first; the slot is settled only for a scheduled post that came back with the
    // AppScheduled status.
    Save(); if(!request.PublishNow && queued.Status == "AppScheduled") SettleSubmittedSlot(workspace, "TikTok", source.Id, request.TargetUtc);
    // The dialog closes before any upload starts.
    w.Close(); RefreshSavedAppSchedule(workspace); Notify(request.PublishNow ? "Starting TikTok upload now…" : "TikTok app schedule saved. Keep Midnight open and this PC awake.");
    // For post-now, the queued jobs are run and then the job list opens as a modal window.
    if(request.PublishNow) {
     await RunTikTokJobs();
     ShowTikTokJobs();
    }
   } catch(Exception ex) { status.Text = "Release needs attention."; PublishingAttention(w, "TikTok", "TikTok release needs attention", ex.Message); }
  };
  // The status text takes the stretching column; Cancel and Save sit in the two auto-sized columns
  // on the right.
  var footer = new Grid { Margin = new Thickness(0,14,0,0) }; footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  footer.Children.Add(status);
  Grid.SetColumn(close,1); Grid.SetColumn(save,2); footer.Children.Add(close); footer.Children.Add(save);
  close.Click += (_,__) => w.Close();
  var content = new StackPanel();
  content.Children.Add(new TextBlock { Text = "REVIEW TIKTOK DRAFT", FontSize = 10, FontWeight = FontWeights.SemiBold,
    Foreground = Accent, Margin = new Thickness(0,0,0,5)});
  content.Children.Add(new TextBlock { Text = source.Title, FontSize = 28, FontFamily = new System.Windows.Media.FontFamily("Georgia"), Foreground = Ink});
  content.Children.Add(new TextBlock { Text = "Created by @" + creator.Username + ". Draft posting respects creator limits; another post is not possible until TikTok clears pending drafts and posts.", Foreground = Ash, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,16)});
  var creatorText = new TextBlock { Text = "CREATOR", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Ash, Margin = new Thickness(0,18,0,3)};
  content.Children.Add(creatorText);
  var pendingNotice = new TextBlock { Text = "A TikTok draft is already pending; wait for it to leave the inbox before adding another.", Foreground = Brush(0xb83c46), FontSize = 11, Margin = new Thickness(0,6,0,0), Visibility = Visibility.Collapsed};
  content.Children.Add(pendingNotice);
  content.Children.Add(new TextBlock { Text = "HOW THIS POST WILL PUBLISH", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ash, Margin = new Thickness(0,6,0,6)});
  // Two identical preset lists both write into the same target text, and the two radios switch the
  // hidden now box that update and Save read.
  if(an != null) {
   var publishWhen = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,12) };
   publishWhen.Children.Add(new TextBlock { Text = "Publish timing", Style = (Style)FindResource("Label"), Margin = new Thickness(0,0,10,0)});
   var when = new ComboBox { Width = 132, MinHeight = 30, Margin = new Thickness(0,0,14,0), IsEditable = true, Text = target.Text};
   var when2 = new ComboBox { Width = 132, MinHeight = 30, IsEditable = true, Text = target.Text};
   foreach(var it in new[]{ "07:00", "07:05", "07:10", "12:00", "18:00", "19:00" }) {
    when.Items.Add(new ComboBoxItem { Content = it }); when2.Items.Add(new ComboBoxItem { Content = it });
   }
   // A preset keeps the target's date, so the text stays in the "yyyy-MM-dd HH:mm" form ReadTimingField reads.
   when.SelectionChanged += (_,__) => { if(when.SelectedItem != null) target.Text = target.Text.Substring(0, 11) + Convert.ToString(((ComboBoxItem)when.SelectedItem).Content); update(); };
   when2.SelectionChanged += (_,__) => { if(when2.SelectedItem != null) target.Text = target.Text.Substring(0, 11) + Convert.ToString(((ComboBoxItem)when2.SelectedItem).Content); update(); };
   target.Visibility = Visibility.Collapsed;
   ((RadioButton)timing.Children[0]).Checked += (_,__) => { now.IsChecked = true; publishWhen.IsEnabled = true; publishWhen.Visibility = Visibility.Visible; update(); };
   var ti = timing.Children[1] as RadioButton;
   ti.Name = "PostTimeRadio";
   ti.Checked += (_,__) => { now.IsChecked = false; publishWhen.IsEnabled = true; publishWhen.Visibility = Visibility.Visible; update(); };
   publishWhen.Children.Add(target); publishWhen.Children.Add(new TextBlock { Text = "or", Margin = new Thickness(0,0,0,0), Style = (Style)FindResource("Label") }); publishWhen.Children.Add(when2); publishWhen.Children.Add(when);
   content.Children.Add(timing); content.Children.Add(publishWhen);
  } else content.Children.Add(now);
  content.Children.Add(new TextBlock { Text = "CAPTION", FontSize = 10, FontWeight = FontWeights.SemiBold,
    Foreground = Ash, Margin = new Thickness(0,16,0,5)});
  content.Children.Add(caption);
  content.Children.Add(new TextBlock { Text = "Preferences open below with the account's permitted options; choose privacy and complete the required disclosure before approval.", Foreground = Ash, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,4)});
  var settingsButton = new Button { Content = "TikTok preferences and review ›", Style = (Style)FindResource("Ghost"), HorizontalAlignment = HorizontalAlignment.Left, Height = 36, Padding = new Thickness(12,9,12,8)};
  var reviewPanel = new StackPanel{Margin=new Thickness(0,10,0,0)}; reviewPanel.Visibility=Visibility.Collapsed;
  content.Children.Add(settingsButton);
  content.Children.Add(preferenceSummary);
  // Toggles the review panel and swaps the button's arrow label to match.
  settingsButton.Click += (_,__) => { reviewPanel.Visibility = reviewPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
   settingsButton.Content = reviewPanel.Visibility == Visibility.Visible ? "▼ TikTok preferences and review" : "TikTok preferences and review ›"; };
  content.Children.Add(reviewPanel);
  // Stored preferences are hidden during the reset and always put back in finally, even if the
  // reset throws.
  // Puts the draft controls at the workspace's stored preferences; with none stored, no audience
  // is chosen and the interaction boxes take their defaults.
  Action<Settings> ResetTikTokDraftEntryPreferences = entry => { var stored = entry.TikTokReview; privacy.SelectedItem = null;
   // Only an enabled item whose tag equals the stored privacy can be selected; if several match,
   // the last one wins.
   foreach(ComboBoxItem entryChoice in privacy.Items) if(stored != null && entryChoice.IsEnabled && Convert.ToString(entryChoice.Tag) == stored.Privacy) privacy.SelectedItem = entryChoice;
   comments.IsChecked = stored == null || stored.Comments; duet.IsChecked = stored == null || stored.Duet; stitch.IsChecked = stored == null || stored.Stitch; ai.IsChecked = stored != null && stored.AiGenerated; };
  var reviewSettings = state.SettingsFor(workspace); var previousPreferences = reviewSettings.TikTokReview; reviewSettings.TikTokReview = null;
  try { ResetTikTokDraftEntryPreferences(reviewSettings); } finally { reviewSettings.TikTokReview = previousPreferences; }
  // Right after the reset no audience is chosen, so this call saves nothing and only shows the
  // prompt to choose an audience.
  rememberPreferences();
  privacy.Margin = new Thickness(0,12,0,10);
  reviewPanel.Children.Add(new TextBlock { Text = "Who can see this post", Style = (Style)FindResource("Label") });
  reviewPanel.Children.Add(privacy);
  var interactions=new WrapPanel();interactions.Children.Add(comments);interactions.Children.Add(duet);interactions.Children.Add(stitch);interactions.Children.Add(ai);reviewPanel.Children.Add(interactions);
  reviewPanel.Children.Add(commercial);
  reviewPanel.Children.Add(brandOptions);
  reviewPanel.Children.Add(commercialNotice);
  reviewPanel.Children.Add(new TextBlock { Text = "PUBLISHING PERMISSIONS", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush(0xC47A1F), Margin = new Thickness(0,18,0,2)});
  reviewPanel.Children.Add(new TextBlock { Text = "Complete every statement; the app will not choose, guess or defer your permission.", Foreground = Ash, FontSize = 11, Margin = new Thickness(0,0,0,3) , TextWrapping=TextWrapping.Wrap});
  reviewPanel.Children.Add(capacity);
  reviewPanel.Children.Add(consent);
  reviewPanel.Children.Add(anotherCopy);
  reviewPanel.Children.Add(rights);
  reviewPanel.Children.Add(disclosure);
  reviewPanel.Children.Add(new TextBlock { Text = "DISCLOSURE", FontSize = 10, FontWeight = FontWeights.SemiBold,
    Foreground = Accent, Margin = new Thickness(0,16,0,5)});
  declaration = new TextBlock { Foreground = Ash, FontSize = 11, TextWrapping = TextWrapping.Wrap };
  reviewPanel.Children.Add(declaration);
  // The first build of the agreement text; from here on, update may rebuild it.
  rebuildDeclaration();
  reviewPanel.Children.Add(new TextBlock { Text = "Before this point TikTok receives only ordinary account reads. This approval creates one request for the selected local file and does not save access tokens, TikTok IDs or temporary URLs in a workspace.",
    Foreground = Ash, FontSize = 11, Margin = new Thickness(0,16,0,0), TextWrapping = TextWrapping.Wrap});
  Border footerPanel=new Border{BorderBrush=Line,BorderThickness=new Thickness(0,1,0,0),Background=PanelBg,Child=footer};Grid.SetRow(footerPanel,1);
  // The scroll area stays 150 pixels shorter than the work area, which leaves room for the footer.
  var scroll = new ScrollViewer{Content=content, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, Padding=new Thickness(0,0,8,8), MaxHeight=SystemParameters.WorkArea.Height-150};
  Grid.SetRow(scroll,0);root.Children.Add(scroll);root.Children.Add(footerPanel);
  // update runs once before showing, so Save, its label, its tooltip and the notices match the
  // initial state.
  w.Content = root; update(); w.Show();
 }

 void RunTikTokJobsIfReady(string workspace) {
 }

 /// <summary>
 /// Among the jobs matching both workspace and id, returns the one with the highest TransitionRank,
 /// or null if none match; a null sequence counts as empty. Because the comparison is &gt;=, ties
 /// go to the later item; for example, ranks 1, 3, 3 pick the third job.
 /// </summary>
 static TikTokLocalJob LatestTikTokJobFor(IEnumerable<TikTokLocalJob> jobs, string workspace,
   string id) {
  TikTokLocalJob latest = null;
  foreach(var item in jobs ?? new TikTokLocalJob[0]) {
   if(item == null || item.WorkspaceId!=workspace || item.Id!=id) continue;
   if(latest == null || TikTokLocalJobStore.TransitionRank(item) >=
      TikTokLocalJobStore.TransitionRank(latest)) latest = item;
  }
  return latest;
 }

 /// <summary>
 /// Modal list of the workspace's queued jobs. Cancel and recheck both refuse while dispatch is
 /// running for the workspace, and a successful cancel closes this window and opens a fresh one to
 /// refresh the list.
 /// </summary>
 void ShowTikTokJobs() {
  string workspace = Wid;
  var w = new Window { Title = "TikTok app schedule", Width = 720, Height = 560,
   WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
   Background = PanelBg, FontFamily = new System.Windows.Media.FontFamily("Segoe UI")};
  SurfaceNavigation.Attach(this,w);
  var root = new Grid {Margin = new Thickness(26)};
  root.RowDefinitions.Add(new RowDefinition {Height= new GridLength(1, GridUnitType.Star)});
  root.RowDefinitions.Add(new RowDefinition {Height=GridLength.Auto});
  root.Children.Add(new TextBlock{Text="TIKTOK APP-RUNNING SCHEDULE", FontSize=10, FontWeight=FontWeights.SemiBold, Foreground=Accent, Margin=new Thickness(0,0,0,5)});
  root.Children.Add(new TextBlock{Text="No old Midnight schedule is required or recovered. Keep this application open and the PC awake. Each post is sent once.",Foreground=Ash,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,30,0,14)});
  var panel = new StackPanel(); var scroll = new ScrollViewer {Content=panel}; root.Children.Add(scroll);
  Func<bool> isRunning = () => tiktokDispatch.IsRunning(workspace);
  // Recovery runs before every read, so the list reflects any recovered job state.
  Func<List<TikTokLocalJob>> read = () => { RecoverTikTokJobs(workspace); return TikTokJobs().Read(workspace); };
  var jobs = read();
  if(jobs.Count == 0) panel.Children.Add(new TextBlock{Text="No TikTok video is queued.", Foreground=Ink, Margin=new Thickness(0,0,0,12)});
  foreach(var item in jobs) {
   // The time is shown from the job's UTC target. A job is marked for retry only when it needs
   // attention, has a phase set, is not waiting on final approval and is flagged
   // WillRepeatExternally.
   var sent = CorrectionTime(item.TargetUtc, "UTC"); bool approvalNeeded = item.Status=="NeedsAttention" && item.LastCode=="FinalApprovalRequired"; bool retryNeeded = item.Status=="NeedsAttention" && item.Phase!=TikTokLocalJobStore.None && !approvalNeeded && item.WillRepeatExternally;
   var line = new Grid {Margin=new Thickness(0,0,0,14)}; line.ColumnDefinitions.Add(new ColumnDefinition{Width= new GridLength(1, GridUnitType.Star)}); line.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); line.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   var stack=new StackPanel{Margin=new Thickness(14,11,14,11)}; stack.Children.Add(new TextBlock{Text=item.Caption, Foreground=Ink, TextWrapping=TextWrapping.Wrap});
   stack.Children.Add(new TextBlock{Text=sent, Foreground=Ash, TextWrapping=TextWrapping.Wrap});
   line.Children.Add(stack);
   Action cancelJob = () => {
    try {
     if(tiktokDispatch.IsRunning(workspace)) throw new InvalidOperationException("This job is being checked. Wait for its saved result before cancelling.");
     // Refused while dispatch is running; otherwise the unsent job is discarded, the cached
     // evidence rows are cleared, and the window is rebuilt.
     TikTokJobs().DiscardUnsent(workspace, item.Id);
     boardEvidenceRows = null; w.Close(); ShowTikTokJobs();
    } catch(Exception ex) { UiNotice.Show(w, ex.Message, "TikTok job changed"); }
   };
   Action recheck = () => {
    try {
     // The job is looked up again rather than taken from the captured row: the highest-ranked
     // match, then the listed item. Only its saved publishing status is read; nothing is resent.
     TikTokLocalJob latest = LatestTikTokJobFor(TikTokJobs().Read(workspace),workspace,item.Id) ?? item;
     if(tiktokDispatch.IsRunning(workspace)) throw new InvalidOperationException("TikTok is already checking this video.");
     VerifyTikTokOperation(w, workspace, latest);
    } catch(Exception ex) { UiNotice.Show(w, ex.Message, "TikTok job changed"); }
   };
   // The enabled state is computed once when the row is built and is not refreshed while the
   // window stays open.
   var cancel = new Button { Content = "Cancel this scheduled post", Style = (Style)FindResource("Ghost"), Height = 40, Margin = new Thickness(8,0,0,0), IsEnabled = !isRunning() };
   cancel.Click += (_,__) => cancelJob();
   Grid.SetColumn(cancel,2); line.Children.Add(cancel);
   // The Check TikTok again button appears only on rows that qualify for a retry.
   if(retryNeeded) {
    var check = new Button { Content = "Check TikTok again", Style = (Style)FindResource("Ghost"), Height = 40, Margin = new Thickness(8,0,0,0), IsEnabled = !isRunning() };
    check.Click += (_,__) => recheck();
    Grid.SetColumn(check,1); line.Children.Add(check);
   }
   panel.Children.Add(line);
  }
  // IsCancel lets the Escape key close the window.
  var close = new Button { Content = "Close", Style = (Style)FindResource("Dark"), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 96, Height = 38, IsCancel = true};
  Grid.SetRow(close,1);root.Children.Add(close);
  w.Content = root; w.ShowDialog(); }

 /// <summary>
 /// Reads creator info only to list the account's raw privacy values in a small non-modal window. A
 /// failure is logged to the workspace, reported through PublishingAttention and followed by
 /// Render.
 /// </summary>
 async Task ReadTikTokPrivacy(string workspace) {
  try {
   var result = await MetaOperation("Read TikTok privacy options", "Reading the current account privacy choices. No video is uploaded.", async token => {
    var grant = await TikTokClient().GetPublishingGrantAsync(workspace, token);
    var transport = new MetaBrokerHttpTransport();
    // Uses the grant's own OpenId rather than a connected identity, and only lists the privacy
    // options that came back.
    var service = new TikTokPublishingService(workspace, grant.OpenId, transport, new TikTokBinaryTransport());
    return await service.QueryCreatorAsync(grant, token); }, null, "TikTok");
   // The result is dropped if the workspace changed during the read; otherwise the values are
   // joined with commas exactly as returned.
   if(result == null || Wid != workspace) return; var w=new Window{Title="TikTok privacy options",Width=490,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=this,ResizeMode=ResizeMode.NoResize,Background=PanelBg,FontFamily=new System.Windows.Media.FontFamily("Segoe UI") };var panel=new StackPanel{Margin=new Thickness(26)};panel.Children.Add(new TextBlock{Text="TikTok is optional. Midnight stores neither video file nor publish IDs.",Foreground=Ash,Margin=new Thickness(0,0,0,12)});panel.Children.Add(new TextBlock{Text="Options are shown only when TikTok's account service returns them: "+String.Join(", ",result.PrivacyOptions),Foreground=Ink});SurfaceNavigation.Attach(this,w);w.Content=panel;w.Show();
  } catch(Exception ex) { Store.Log(state, ex.Message, workspace); PublishingAttention(this, "TikTok", "TikTok is unavailable", ex.Message); Render(); } }
}
}
