using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true only when the dialog was closed by Save. generate starts a draft with the
        /// selected AI once the window has rendered; proposed text (a ChatGPT desktop draft)
        /// prefills the fields and is credited to ChatGPT desktop. The dialog's state lives in a
        /// CaptionReview, which copies, applies and saves.
        /// </summary>
        bool OpenCaptionEditor(Video v, bool generate, string proposedTitle = null, string proposedCaption = null)
        {
            var r = new CaptionReview { owner = this, v = v, generate = generate, proposedCaption = proposedCaption };
            r.w = Dialog(proposedCaption == null ? "Edit caption" : "Review ChatGPT caption", 680, 670);
            var g = new DockPanel { Margin = new Thickness(20, 14, 20, 14) }; r.w.Content = g;
            var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom); g.Children.Add(footer);
            var stage = BlackMediaStage(v, 44, 52, 0, false); stage.Margin = new Thickness(0, 0, 10, 0);
            var header = ContentIdentityHeader(v, DisplayTitle(v), stage); header.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(header, Dock.Top); g.Children.Add(header);
            var workArea = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            r.captionScroll = new ScrollViewer { Content = workArea, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            g.Children.Add(r.captionScroll);
            var fields = new StackPanel();
            var fieldsCard = Card(fields, new Thickness(12)); fieldsCard.Margin = new Thickness(0, 0, 0, 8); workArea.Children.Add(fieldsCard);
            fields.Children.Add(Text("Video title", 12, Ink, true));
            r.displayTitle = Input(proposedTitle ?? v.Title ?? "");
            AutomationProperties.SetName(r.displayTitle, "Video title");
            r.displayTitle.ToolTip = SourceFilename(v);
            fields.Children.Add(r.displayTitle);
            r.initial = proposedCaption ?? v.Caption ?? "";
            r.origin = proposedCaption == null ? SavedCaptionSource(v) : "ChatGPT desktop";
            // The two status strings of SavedCaptionSource get their own wording; any other value
            // is the source's name.
            r.sourceText = value => value == "Source unrecorded" ? "Caption source unknown" : value == "No caption yet" ? "No saved caption" : "Caption source · " + value;
            r.sourceLabel = Text(r.sourceText(r.origin), AccountBodySize, Muted, false);
            r.sourceLabel.Margin = new Thickness(0, 4, 0, 6);
            r.details = new Expander { Header = "Visual review", Margin = new Thickness(0, 4, 0, 10) };
            r.showTags = r.ShowTags;
            r.showTags(v.SeoTags, v.VisualSummary);
            var captionLabel = Text("Post caption / YouTube description", 12, Ink, true);
            captionLabel.Margin = new Thickness(0, 8, 0, 0);
            fields.Children.Add(captionLabel);
            r.input = Input(r.initial); r.input.MinLines = 4; r.input.MaxLines = 7; r.input.AcceptsReturn = true; r.input.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetName(r.input, "Caption and hashtags");
            r.input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            fields.Children.Add(r.input);
            fields.Children.Add(r.sourceLabel);
            r.ai = new CheckBox { Content = "This video is AI-generated (footage disclosure)", IsChecked = v.AiGenerated, Margin = new Thickness(0, 4, 0, 12) };
            fields.Children.Add(r.ai);
            var contextPanel = new StackPanel();
            var contextHeader = Text("Video description (optional)", 12, Ink, true); contextHeader.Margin = new Thickness(0, 0, 0, 4);
            contextPanel.Children.Add(contextHeader);
            r.context = Input(v.CreatorDescription ?? ""); r.context.AcceptsReturn = true; r.context.TextWrapping = TextWrapping.Wrap; r.context.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; r.context.Height = 52; r.context.MaxLength = 2000;
            AutomationProperties.SetName(r.context, "Video description for AI drafts");
            contextPanel.Children.Add(r.context);
            contextPanel.Children.Add(Text("Describe what happens or why it matters. Visual review can also use sampled frames to suggest search tags.", AccountBodySize, Muted, false));
            var descriptionDisclosure = new Expander { Header = "Description for AI drafts", Content = contextPanel, IsExpanded = generate || string.IsNullOrWhiteSpace(r.initial), Margin = new Thickness(0, 4, 0, 6) };
            var reviewPanel = new StackPanel(); reviewPanel.Children.Add(Text("Drafting tools", 12, Ink, true));
            workArea.Children.Add(Card(reviewPanel, new Thickness(12)));
            reviewPanel.Children.Add(descriptionDisclosure); reviewPanel.Children.Add(r.details);
            r.status = Text("", 12, Muted, false); footer.Children.Add(r.status);
            r.captionMeter = ProcessingMeter(double.NaN); r.captionMeter.Visibility = Visibility.Collapsed; footer.Children.Add(r.captionMeter);
            r.row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            r.settings = CopyPublishingSettings(state.SettingsFor(v.WorkspaceId));
            // The configured provider comes first; ChatGPT desktop is listed once, from its own
            // setting.
            var drafters = new List<string>();
            if (!string.IsNullOrWhiteSpace(r.settings.Provider) && r.settings.Provider != "None" && r.settings.Provider != "ChatGPT desktop") drafters.Add(r.settings.Provider);
            if (r.settings.DesktopChatEnabled) drafters.Add("ChatGPT desktop");
            r.choices = new ComboBox { ItemsSource = drafters, SelectedIndex = drafters.Count == 0 ? -1 : 0, MinWidth = 125, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            AutomationProperties.SetName(r.choices, "Generate caption with");
            r.choices.ToolTip = "Your connected AI provider. Provider usage is billed separately from MM credits.";
            // The drafter that wrote the current caption is preselected; otherwise the auto-draft
            // preference picks desktop chat.
            if (drafters.Contains(r.origin)) r.choices.SelectedItem = r.origin;
            else if (r.settings.AutoDraftWithDesktopChat && drafters.Contains("ChatGPT desktop")) r.choices.SelectedItem = "ChatGPT desktop";
            r.copySection = new Expander { Header = "Copy from another video", Margin = new Thickness(0, 4, 0, 8) };
            r.donorList = new ComboBox { Margin = new Thickness(0, 6, 0, 6) };
            AutomationProperties.SetName(r.donorList, "Earlier video");
            foreach (var other in Videos.Where(r.IsCopyCandidate).OrderByDescending(item => item.ModifiedUtc))
                r.donorList.Items.Add(new ComboBoxItem { Content = DisplayTitle(other) + " · " + SourceFilename(other), Tag = other });
            r.copy = Button("Use this video's text", r.CopyFromDonor, false, false); r.copy.HorizontalAlignment = HorizontalAlignment.Left; r.copy.IsEnabled = false;
            r.donorList.SelectionChanged += r.DonorSelectionChanged;
            r.copySection.Content = Stack(r.donorList, r.copy);
            if (r.donorList.Items.Count > 0) reviewPanel.Children.Add(r.copySection);
            r.save = Button("Save", delegate { UiError(r.SaveCaption); }, true, false);
            // Save is docked first so it stays at the right; the row fills the rest.
            var saveRow = new DockPanel(); footer.Children.Add(saveRow);
            DockPanel.SetDock(r.save, Dock.Right); saveRow.Children.Add(r.save); saveRow.Children.Add(r.row);
            if (!demo) AddHostedCaptionChoice(r.w, v, r.context, descriptionDisclosure, reviewPanel, r.row, r.status, r.save, delegate (DesktopLicense.HostedDraft received) { r.ApplyHostedDraft(received); r.status.Text = "This caption requires your review because it was created from an automated sample."; r.captionScroll.ScrollToVerticalOffset(0); });
            if (drafters.Count > 0) r.row.Children.Add(r.choices);
            r.review = ProcessingButton("Draft with selected AI", () => DraftCaptionSuggestion(r), false, false);
            r.review.IsEnabled = drafters.Count > 0 && !v.NeedsReview;
            r.review.ToolTip = "Generate a fresh draft using four video frames. API usage charges may apply.";
            if (v.NeedsReview)
            {
                // A file on hold is drafted only after its source version is approved.
                r.status.Text = "Review the source file before generating a caption.";
                r.row.Children.Add(Button("Review source file", delegate { if (ReviewSourceVersion(v, r.w)) r.review.IsEnabled = drafters.Count > 0 && !v.NeedsReview; }, false, false));
            }
            r.row.Children.Add(r.review);
            if (drafters.Count == 0)
            {
                r.status.Text = "Write your caption here or connect your own provider for visual review.";
                if (!demo && ConfigureAi != null)
                {
                    // Once a provider is chosen the editor reopens for the same video; unsaved
                    // text is not carried over.
                    r.row.Children.Add(Button("Connect AI", delegate
                    {
                        ConfigureAi(r.w, state);
                        var chosen = state.SettingsFor(v.WorkspaceId).Provider;
                        if (!string.IsNullOrWhiteSpace(chosen) && chosen != "None") { r.w.DialogResult = false; OpenCaptionEditor(v, false); }
                    }, false, false));
                }
            }
            // The draft starts once the window has rendered, and only when the draft button is
            // enabled, so a video still on hold is not drafted.
            if (generate) r.w.ContentRendered += async delegate { if (r.review.IsEnabled) await DraftCaptionSuggestion(r); };
            captionReviewSource = v;
            captionReviewNavigate = direction =>
            {
                // Home moves up one viewport, End down one, any other key 46 px down, clamped to
                // the scrollable range.
                var scroll = r.captionScroll;
                double amount = direction == "Home" ? -scroll.ViewportHeight : direction == "End" ? scroll.ViewportHeight : 46;
                scroll.ScrollToVerticalOffset(Math.Max(0, Math.Min(scroll.ScrollableHeight, scroll.VerticalOffset + amount)));
            };
            // The navigation hooks are cleared even if ShowDialog throws.
            try { return r.w.ShowDialog() == true; }
            finally { captionReviewSource = null; captionReviewNavigate = null; }
        }

        /// <summary>
        /// One draft with the editor's selected AI (GenerateVideoReview). The draft fills title,
        /// caption and tags for review; Save applies it. Closing the editor or Cancel stops the
        /// request.
        /// </summary>
        async Task DraftCaptionSuggestion(CaptionReview r)
        {
            string provider = r.choices.SelectedItem as string ?? r.settings.Provider;
            var suggestion = new CaptionSuggestion { review = r, cancel = new CancellationTokenSource() };
            var cancel = Button("Cancel", delegate { }, false, true); cancel.Click += suggestion.CancelRequested;
            r.w.Closed += suggestion.CancelRequested;
            r.row.Children.Add(cancel); r.review.IsEnabled = false;
            r.captionMeter.Visibility = Visibility.Visible;
            r.status.Text = "Reviewing four frames with " + provider + "…";
            try
            {
                var draft = await GenerateVideoReview(r.v, r.settings, provider == "ChatGPT desktop", suggestion.cancel.Token);
                // The draft replaces copied or hosted text; only the latest source is saved.
                r.draft = draft; r.appliedHosted = null; r.copiedKeywords = null; r.copiedHashtags = null;
                r.origin = draft.Provider ?? provider;
                r.initial = BatchDescription(draft.Description, draft.Hashtags);
                r.displayTitle.Text = draft.Title ?? r.displayTitle.Text; r.input.Text = r.initial;
                r.sourceLabel.Text = r.sourceText(r.origin); r.showTags(draft.SeoTags, draft.VisualSummary);
                Log("Generated a video title and AI caption for review.");
                r.status.Text = "Review the title and caption, then save.";
            }
            catch (OperationCanceledException) { if (r.w.IsVisible) r.status.Text = "Draft cancelled."; }
            catch (Exception ex) { r.status.Text = "Could not draft: " + ex.Message; }
            finally
            {
                // The handler is removed before the source is disposed, so a later close cannot
                // cancel a disposed source.
                r.w.Closed -= suggestion.CancelRequested;
                suggestion.cancel.Dispose();
                r.row.Children.Remove(cancel);
                r.captionMeter.Visibility = Visibility.Collapsed;
                r.review.IsEnabled = r.choices.Items.Count > 0 && !r.v.NeedsReview;
            }
        }

        /// <summary>
        /// The setup guide's caption step for its video: title, caption, hashtags and search
        /// keywords, drafted by ChatGPT desktop or the workspace's AI service. The page's state
        /// lives in an SetupMetadataEditor and, for the service, a ProviderDraft. Returns the action to run on
        /// leaving the page: it keeps edited text and detaches the draft callbacks, so later
        /// drafts do not write into these fields.
        /// </summary>
        private Action SetupMetadataPage(StackPanel body, WrapPanel actions, Video video)
        {
            body.Children.Add(SetupHint(SourceFilename(video)));
            var editor = new SetupMetadataEditor { window = this, owner = setupOverlay, video = video };
            editor.fields = new StackPanel { MaxWidth = 660, HorizontalAlignment = HorizontalAlignment.Stretch }; body.Children.Add(editor.fields);
            editor.title = AddField(editor.fields, "Title", video.Title);
            editor.caption = AddField(editor.fields, "Caption", video.Caption);
            editor.caption.AcceptsReturn = true; editor.caption.TextWrapping = TextWrapping.Wrap; editor.caption.MinHeight = 70;
            editor.tags = AddField(editor.fields, "Hashtags", string.Join(" ", video.Hashtags ?? new List<string>()));
            editor.keywords = AddField(editor.fields, "Search keywords (separate with commas)", string.Join(", ", video.SeoTags ?? new List<string>()));
            editor.feedback = Text("", 12, Muted, false); body.Children.Add(editor.feedback);
            // The starting text, compared to tell whether the creator has begun editing.
            editor.firstTitle = editor.title.Text; editor.firstCaption = editor.caption.Text; editor.firstTags = editor.tags.Text; editor.firstKeywords = editor.keywords.Text;
            editor.setWorking = working => { editor.fields.IsEnabled = !working; if (editor.desktop != null) editor.desktop.IsEnabled = !working; };
            editor.fill = draft =>
            {
                if (draft == null) return;
                // A draft fills the fields only while nothing has been edited since the page
                // opened, or when the overlay's Tag holds true.
                bool noStartedEdit = editor.owner == null || (editor.owner.Tag is bool keep && keep)
                    || (editor.title.Text == editor.firstTitle && editor.caption.Text == editor.firstCaption && editor.tags.Text == editor.firstTags && editor.keywords.Text == editor.firstKeywords);
                if (!noStartedEdit) return;
                // Only the first title and caption are used; empty lists leave a field as it is.
                if (draft.Titles != null && draft.Titles.Count > 0) editor.title.Text = draft.Titles[0];
                if (draft.Captions != null && draft.Captions.Count > 0) editor.caption.Text = draft.Captions[0];
                if (draft.Hashtags != null && draft.Hashtags.Count > 0) editor.tags.Text = string.Join(" ", draft.Hashtags);
                if (draft.SeoTags != null && draft.SeoTags.Count > 0) editor.keywords.Text = string.Join(", ", draft.SeoTags);
                editor.draftProvider = draft.Provider;
            };
            editor.saveMetadata = delegate { editor.SaveMetadata(); Save(); };
            setupAutomaticDraft = (sample, draft) => { if (sample.Id == video.Id) { editor.fill(draft); editor.feedback.Text = "Draft ready to edit."; } };
            acceptSetupChatDraft = editor.TryApplyDesktopDraft;
            if (state.Settings.DesktopChatEnabled)
            {
                editor.desktop = ProcessingButton("Generate with ChatGPT", editor.GenerateWithDesktopAsync);
                editor.desktop.ToolTip = "Send four sampled frames and your channel voice using this PC’s ChatGPT sign-in.";
                actions.Children.Add(editor.desktop);
            }
            // With the provider set to "None", neither the draft button nor the connection button
            // is added.
            if (state.Settings.Provider != "None")
            {
                var provider = new ProviderDraft { editor = editor, service = state.Settings.Provider };
                provider.connection = Button("AI connection", delegate { if (!demo) Integrations.Configure(this, state); });
                provider.generate = ProcessingButton("Draft with " + provider.service, provider.GenerateAsync);
                provider.updateRetry = provider.RefreshRetryState;
                // The retry state is read again after the connection is changed.
                provider.connection.Click += provider.OnRefreshRetry;
                provider.generate.ToolTip = "Shares four sampled frames with your selected AI service. Provider usage charges may apply.";
                actions.Children.Add(provider.connection); actions.Children.Add(provider.generate);
                provider.updateRetry();
            }
            actions.Children.Add(Button("Save & finish", editor.ContinueToSetup, true));
            return () =>
            {
                setupAutomaticDraft = null;
                acceptSetupChatDraft = null;
                editor.SaveIfChanged();
            };
        }

        /// <summary>
        /// The setup guide's "Choose AI service": the AI connection dialog. True when a service is
        /// chosen afterwards; the dialog opens on the workspace's current service, which flow
        /// ("openai" or "local") names.
        /// </summary>
        Task<bool> StartProviderFlow(string flow)
        {
            if (demo) return Task.FromResult(false);
            Integrations.Configure(this, state);
            // A changed connection lifts an earlier automatic-review block.
            ClearAutomaticReviewServiceBlock(Wid);
            Save();
            return Task.FromResult(!string.IsNullOrEmpty(state.Settings.Provider) && state.Settings.Provider != "None");
        }

        /// <summary>
        /// Sends the connected AI service one short request. On an answer the connection is
        /// recorded as verified now; otherwise failure is shown with the service's own reason and
        /// false returned.
        /// </summary>
        async Task<bool> VerifyProvider(bool openAi, string failure)
        {
            string workspace = Wid;
            try
            {
                var connection = ConnectionSnapshot.For(state.Settings, workspace);
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    string answer = await Integrations.CompleteAsync(connection, "Answer with the single word OK.", "Connection test", null, false, timeout.Token);
                    if (string.IsNullOrWhiteSpace(answer)) throw new InvalidOperationException("The service returned an empty answer.");
                }
                state.Settings.AiConnectionVerifiedUtc = DateTime.UtcNow;
                Save();
                return true;
            }
            catch (Exception ex)
            {
                UiNotice.Show(this, failure + " " + ex.Message, openAi ? "OpenAI connection" : "Local AI connection");
                return false;
            }
        }

        /// <summary>The setup guide's video step: this library video becomes the setup video.</summary>
        void UseSetupVideo(Video video)
        {
            state.Settings.SetupVideoId = video.Id;
            GoToSetupStep(5);
        }

        /// <summary>
        /// The setup guide's video step: one file chosen from this computer is imported and becomes
        /// the setup video.
        /// </summary>
        void ChooseSetupVideo()
        {
            ChooseVideoFiles("Choose your first video", false, null, UseSetupVideo);
        }
    }
}
