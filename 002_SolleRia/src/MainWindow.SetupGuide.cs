/*
 * Builds the creator setup guide as a modal overlay on top of the main window shell.
 * ShowCreatorWalkthrough first decides whether the guide should appear at all. It then blurs and
 * disables the shell's existing children and the caption bar groups, and adds a scrim that holds a
 * two-column dialog: a step list on the left and the page for the current step on the right. The
 * step comes from setupReviewStep when it is positive, otherwise from the saved
 * Settings.SetupStep. Review mode turns the page read-only and swaps its buttons for Close guide
 * and Next/Back. The AI status and hint helpers supply the text for step 3.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Linq;

namespace SolleRia;

public partial class MainWindow
{
    /// <summary>
    /// Provider "None" or an empty provider counts as AI off; any other value is shown as the
    /// provider and model joined by a spaced dot.
    /// </summary>
    string? SetupAiStatus(Settings settings) => settings.Provider == "None" || string.IsNullOrEmpty(settings.Provider)
        ? "AI is off for this workspace"
        : settings.Provider + "   ·   " + settings.ProviderModel;
    /// <summary>
    /// Joins two parts. The first depends on Provider being exactly "OpenAI" (key saved or just
    /// selected); every other provider reads "Local AI settings saved". The second says untested
    /// when AiConnectionVerifiedUtc is null, otherwise the verification time converted to local
    /// time as abbreviated month, day and 12-hour clock.
    /// </summary>
    internal static string SetupConnectionHint(Settings settings, bool hasSavedKey) =>
        (settings.Provider == "OpenAI" ? hasSavedKey ? "API key saved" : "OpenAI selected" : "Local AI settings saved")
        + (settings.AiConnectionVerifiedUtc is null
            ? " · Connection hasn’t been tested yet."
            : " · Connection verified " + settings.AiConnectionVerifiedUtc.Value.ToLocalTime().ToString("MMM d, h:mm tt") + ".");
    TextBlock SetupHint(string value) { var text = Text(value, AccountBodySize, Muted, false); text.Margin = new(0, 10, 0, 22); return text; }
    /// <summary>
    /// Returns false when the guide should stay hidden and true when the overlay is already
    /// attached or has just been built. On a first run it may also write Settings.SetupStep.
    /// </summary>
    bool ShowCreatorWalkthrough()
    {
        if (setupReviewStep == 0)
        {
            // Outside review mode, a paused setup or a step beyond the last one means setup is
            // finished or deferred.
            if (state.Settings.SetupPaused || state.Settings.SetupStep > SetupSteps.Length) return false;
        }
        // Never interrupt an established workspace due to an upgrade. Creators may continue later.
        if (setupReviewStep == 0 && state.Settings.SetupStep == 0)
        {
            // A workspace counts as established when running as demo, when it holds more than one
            // video, or when its brand voice differs from a fresh Settings default.
            if (demo || Videos.Skip(1).Any() || state.Settings.BrandVoice != new Settings().BrandVoice) return false;
            // First run starts on step 2 when a creator platform is already connected, skipping
            // "Where do you post?".
            state.Settings.SetupStep = connectedCreatorPlatforms.Any() ? 2 : 1;
        }
        // setupOverlay still being a child of shell means the guide is already up; returning here
        // avoids stacking a second scrim and blurring twice.
        if (setupOverlay?.Parent == shell) return true;
        var settings = state.Settings;
        // The step is 1-based and later indexes titles with step - 1.
        int step = setupReviewStep > 0 ? setupReviewStep : settings.SetupStep;
        var frame = new Grid { Background = AppearancePreferences.Brush("Surface") };
        // Blurs everything behind the guide but keeps it visible.
        foreach (UIElement child in shell.Children)
        {
            // Docked pages get the blur on their children rather than on the panel itself;
            // disabling each child blocks input behind the guide.
            if (child is DockPanel dockedPage) foreach (UIElement pageContent in dockedPage.Children) pageContent.Effect = new BlurEffect { Radius = 5 };
            else child.Effect = new BlurEffect { Radius = 5 };
            child.IsEnabled = false;
        }
        var scrim = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x42, 0x10, 0x1E, 0x32)) };
        // The caption bar is the first Grid in row 0 of the parent grid other than shell. A
        // scrim-coloured border with hit testing off tints it without blocking its input.
        if (shell.Parent is Grid appFrame && appFrame.Children.OfType<Grid>().FirstOrDefault(g => g != shell && Grid.GetRow(g) == 0) is { } captionBar)
        {
            foreach (var captionGroup in captionBar.Children.OfType<Grid>())
                foreach (UIElement element in captionGroup.Children) element.Effect = new BlurEffect { Radius = 5 };
            appFrame.Children.Add(new Border { Background = scrim.Background, IsHitTestVisible = false });
        }
        // Recorded so the check above can tell the guide is already showing.
        setupOverlay = scrim;
        Grid.SetColumnSpan(scrim, 2);
        shell.Children.Add(scrim);
        var dialog = new Border { Width = 890, MaxHeight = 600, Margin = new(22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = AppearancePreferences.Brush("Surface"), BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new(1), Padding = new(1), Child = frame,
            Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = .2 } };
        scrim.Children.Add(dialog);
        frame.MinHeight = 400;
        KeyboardNavigation.SetTabNavigation(frame, KeyboardNavigationMode.Cycle);
        // Keeps the dialog inside the window. Height is window height minus 44, clamped to 300–600
        // (a 500-high scrim gives 456). Width is window width minus 64, clamped to 640–890 (800
        // gives 736).
        scrim.SizeChanged += (_, e) => { dialog.MaxHeight = Math.Min(600, Math.Max(300, e.NewSize.Height - 44)); dialog.MaxWidth = Math.Min(890, Math.Max(640, e.NewSize.Width - 64)); };
        frame.ColumnDefinitions.Add(new ColumnDefinition { Width = new(182) });
        frame.ColumnDefinitions.Add(new ColumnDefinition());
        var navigation = new StackPanel { Margin = new(16, 22, 16, 18) };
        navigation.Children.Add(BrandLockup(30, 13, 7.5));
        var brandName = Text(CalendarWorkspaceName(state.Workspaces.First(w => w.Id == Wid)), 13, Brushes.LightGray, false);
        brandName.Margin = new(0, 12, 0, 18);
        brandName.TextAlignment = TextAlignment.Center;
        navigation.Children.Add(brandName);
        for (int i = 0; i < SetupSteps.Length; i++)
        {
            var row = new Grid { MinHeight = 36 };
            row.ColumnDefinitions.Add(new() { Width = new(22) });
            row.ColumnDefinitions.Add(new());
            // For step 3, rows 1 and 2 show "✓", and row 3 shows "3" in lime with a bold title;
            // later rows keep their numbers in white.
            var color = i + 1 == step ? Lime : Brushes.White;
            var index = Text(i + 1 >= step ? (i + 1).ToString() : "✓", 12, color, true);
            var title = Text(SetupSteps[i], 13, color, i + 1 == step);
            index.VerticalAlignment = title.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(index); Grid.SetColumn(title, 1); row.Children.Add(title); navigation.Children.Add(row);
        }
        frame.Children.Add(new Border { Background = Hex("#102036"), Child = navigation });
        var page = new DockPanel { Margin = new(22, 20, 22, 20), MaxWidth = 1080 }; Grid.SetColumn(page, 1); frame.Children.Add(page);
        var header = new DockPanel();
        // Filled only by the step 5 caption page; stays null on every other step.
        Action? keepCaptionDraft = null;
        var skip = Button("Finish later", () => ShowPage("Overview"), false); DockPanel.SetDock(skip, Dock.Right); header.Children.Add(skip);
        var pageStatus = Text("Workspace setup   ·   " + step + " of " + SetupSteps.Length, AccountBodySize, Muted, true);
        pageStatus.VerticalAlignment = VerticalAlignment.Center;
        skip.Margin = new(0);
        header.Children.Add(pageStatus);
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        var footer = new DockPanel();
        var footerFrame = new Border { Child = footer, BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new(0, 1, 0, 0), Margin = new(0, 16, 0, 0), Padding = new(0, 12, 0, 0) };
        DockPanel.SetDock(footerFrame, Dock.Bottom);
        page.Children.Add(footerFrame);
        // Back appears only from step 2 onward.
        if (step > 1) { var back = Button("Back", () => GoToSetupStep(step - 1), false); DockPanel.SetDock(back, Dock.Left); footer.Children.Add(back); }
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right }; footer.Children.Add(actions);
        var content = new StackPanel { Margin = new(0, 16, 0, 0) }; page.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Indexed by step - 1, so step must lie between 1 and the five titles here.
        string[] titles = { "Where do you post?", "What’s your channel about?", "Connect your AI", "Add your first video", "Prepare your first caption" };
        content.Children.Add(Text(titles[step - 1], 24, Ink, true));
        if (step == 1)
        {
            content.Children.Add(SetupHint("Choose the social accounts you want to use for this creator."));
            // Saves before leaving for the Accounts page.
            actions.Children.Add(Button("Connect accounts", () => { Save(); ShowPage("Accounts"); }, true));
            actions.Children.Add(Button("Continue", () => GoToSetupStep(2), false));
        }
        else if (step == 2)
        {
            SetupDirectionPage(content, actions, settings);
        }
        else if (step == 3)
        {
            content.Children.Add(SetupHint("Optional · Draft titles, captions, hashtags and replies in your channel’s voice."));
            var card = new StackPanel(); var status = Text(SetupAiStatus(settings)!, 13, Ink, true); card.Children.Add(status);
            var connectionHint = SetupHint("");
            card.Children.Add(connectionHint);
            // Only an exact "None" provider reads "Continue without AI"; an empty provider still
            // shows "Continue".
            string continueAction = settings.Provider == "None" ? "Continue without AI" : "Continue";
            var navigate = Button(continueAction, () => GoToSetupStep(4), true);
            var connections = new WrapPanel();
            var connect = Button("Choose AI service", async () =>
            {
                // Provisional — confirmed via GoToSetupStep(4) on success, so "paused mid-wizard
                // restores Page 3" still holds if the user never actually connects.
                state.Settings.SetupStep = 3;
                Save();
                // Picks the "openai" flow when OpenAI is the current provider and "local"
                // otherwise. A false result leaves the user on step 3.
                if (!await StartProviderFlow(state.Settings.Provider == "OpenAI" ? "openai" : "local"))
                    return;
                GoToSetupStep(4);
            }, false);
            connect.HorizontalAlignment = HorizontalAlignment.Left;
            bool connected = !string.IsNullOrEmpty(settings.Provider) && settings.Provider != "None";
            connectionHint.Text = connected
                ? SetupConnectionHint(settings, Integrations.HasSavedKey(Wid))
                : "Use OpenAI or run a model on this PC with Ollama.";
            if (connected) connect.Content = "Edit connection";
            connections.Children.Add(connect);
            // The test button needs a configured provider and is not offered in demo mode.
            if (connected && !demo)
            {
                var verify = Button("Test connection", () => { }, false);
                verify.Margin = new(8, 0, 0, 0);
                verify.Click += async (_, _) =>
                {
                    var previousText = verify.Content;
                    // Locks both buttons, the scrim and its tab navigation while the request runs,
                    // so the provider can't be changed or the guide left mid-check. The finally
                    // block restores them even if VerifyProvider throws.
                    connect.IsEnabled = verify.IsEnabled = connect.IsHitTestVisible = verify.IsHitTestVisible = false;
                    scrim.IsHitTestVisible = false;
                    KeyboardNavigation.SetTabNavigation(scrim, KeyboardNavigationMode.None);
                    verify.Content = "Checking connection…";
                    connectionHint.Text = "Midnight is asking the AI service to answer one test request.";
                    bool success = false;
                    string friendlyFailure = "Midnight could not reach the selected AI service. Check the address or key, then try again.";
                    try { success = await VerifyProvider(state.Settings.Provider == "OpenAI", friendlyFailure); }
                    finally
                    {
                        connect.IsEnabled = verify.IsEnabled = connect.IsHitTestVisible = verify.IsHitTestVisible = true;
                        scrim.IsHitTestVisible = true;
                        KeyboardNavigation.SetTabNavigation(scrim, KeyboardNavigationMode.Local);
                    }
                    // Reads state.Settings again, not the captured settings, because the provider
                    // may have changed since the page was built.
                    if (success && state.Settings.Provider != "None" && !string.IsNullOrEmpty(state.Settings.Provider))
                    {
                        status.Text = SetupAiStatus(state.Settings);
                        connect.Content = "Change provider";
                        connectionHint.Text = SetupConnectionHint(state.Settings, Integrations.HasSavedKey(Wid))
                            + " Midnight verified the connection just now.";
                        verify.Content = previousText;
                    }
                    else
                    {
                        // The hint changes only when the provider ended up cleared; otherwise it
                        // keeps its previous text.
                        if (state.Settings.Provider == "None" || string.IsNullOrEmpty(state.Settings.Provider)) connectionHint.Text = "The selected AI service could not be saved. Check the key or local settings, then test again.";
                        verify.Content = previousText;
                    }
                };
                connections.Children.Add(verify);
            }
            card.Children.Add(connections);
            content.Children.Add(Card(card, new Thickness(14)));
            AddDesktopChatSettings(content, settings);
            actions.Children.Add(navigate);
        }
        else
        {
            // Prefers the video saved as SetupVideoId, then the first video in the library, else
            // null.
            var video = Videos.FirstOrDefault(v => v.Id == settings.SetupVideoId) ?? Videos.FirstOrDefault();
            // Steps 4 and 5 share this branch; step 5 with no video at all falls back to the step
            // 4 picker.
            if (step == 4 || video == null)
            {
                content.Children.Add(SetupHint("Choose a finished video from this computer. Midnight adds it to this creator’s library."));
                if (video != null)
                {
                    content.Children.Add(Text(DisplayTitle(video), 21, Ink, true));
                    actions.Children.Add(Button("Use this video", () => UseSetupVideo(video), true));
                }
                // The picker is the primary button only when there is no video to use.
                actions.Children.Add(Button(video == null ? "Choose video…" : "Choose another…", () => ChooseSetupVideo(), video == null));
            }
            else keepCaptionDraft = SetupMetadataPage(content, actions, video);
        }
        // Review mode makes the page inert and rebuilds the footer with only the actions panel,
        // which drops Back. Finish later becomes Close guide, and a single button moves to step 2
        // from step 1 or back one step otherwise.
        if (setupReviewStep > 0)
        {
            content.IsHitTestVisible = false;
            KeyboardNavigation.SetTabNavigation(content, KeyboardNavigationMode.None);
            actions.Children.Clear();
            footer.Children.Clear();
            footer.Children.Add(actions);
            header.Children.Remove(skip);
            var close = Button("Close guide", () => ReviewSetupGuide(0), false); DockPanel.SetDock(close, Dock.Right); header.Children.Insert(0, close);
            actions.Children.Add(Button(step == 1 ? "Next" : "Back", () => ReviewSetupGuide(step == 1 ? 2 : step - 1), true));
        }
        // Gives every action button the same left gap, including the ones added in review mode.
        foreach (Button button in actions.Children.OfType<Button>()) button.Margin = new(8, 0, 0, 0);
        return true;
    }
}
