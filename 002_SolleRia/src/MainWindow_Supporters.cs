/*
 * Shows creator comments with AI reply drafts, drafts replies one at a time or in batches, lets
 * drafts be edited, and sends approved replies through the connected accounts; it also sets the
 * workspace's automation mode. The supporterWorking flag keeps drafting, editing and sending from
 * overlapping. "workspace|commentKey" strings in supporterDraftKey and supporterDraftErrorKey tie
 * progress and errors to one row. Writes go through SupporterStore.Edit with guards: an unchanged
 * Edited stamp before drafts are stored, and a matching SendClaim before send results are stored.
 * This keeps a draft made from an outdated comment from landing and stops a reply being sent
 * twice. After each operation the views refresh only if the same workspace is still current and
 * the view is active.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolleRia
{
    public partial class MainWindow
    {
    /// <summary>
    /// Builds one comment/reply pair for a stored comment. The status label takes the first match
    /// among drafting, failed, sent, in flight, has draft and not drafted.
    /// </summary>
    private UIElement RealSupporterRow(SupporterComment comment)
    {
        var row = new StackPanel();
        row.Children.Add(SupporterCommentHeader(comment.Author, comment.Platform,
            comment.CreatedUtc == DateTime.MinValue ? "Time unavailable" : comment.CreatedUtc.ToLocalTime().ToString("MMM d, h:mm tt")));
        var body = Text(comment.Text, 12, Ink);
        body.Margin = new Thickness(0, 3, 0, 0);
        row.Children.Add(body);
        // Shows only the first non-empty line of the post title; the full title goes in the
        // tooltip.
        var video = Text((comment.PostTitle ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "", 11, Muted);
        video.Margin = new Thickness(0, 3, 0, 0);
        video.TextWrapping = TextWrapping.NoWrap; video.TextTrimming = TextTrimming.CharacterEllipsis; video.ToolTip = "On your video · " + comment.PostTitle;
        row.Children.Add(video);

        bool sent = !string.IsNullOrEmpty(comment.SentId);
        // "Unconfirmed" counts as in flight like "Sending", so the row offers no send action until
        // delivery is checked.
        bool sending = comment.SendState == "Sending" || comment.SendState == "Unconfirmed";
        bool hasDraft = !string.IsNullOrEmpty(comment.Draft);
        // Comparing with the workspace-prefixed key keeps a row with the same key in another
        // workspace from showing this progress or error.
        bool drafting = supporterDraftKey == Wid + "|" + comment.Key;
        bool failed = supporterDraftErrorKey == Wid + "|" + comment.Key;
        var reply = new StackPanel();
        reply.Children.Add(Text(drafting ? "AI reply · Drafting…" : failed ? "Draft failed · Try again" : sent ? "Your reply · Sent" : sending ? "Send unconfirmed · Refresh before retrying" : hasDraft ? "AI reply · Ready for review" : "AI reply · Not drafted",
            11, sent ? AppearancePreferences.Brush("Success") : Muted));
        var replyText = Text(sent ? comment.SentText : hasDraft ? comment.Draft : "Prepare a reply in your creator voice.", 12, hasDraft || sent ? Ink : Muted);
        replyText.Margin = new Thickness(0, 3, 0, 0);
        reply.Children.Add(replyText);
        if (drafting) reply.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new Thickness(0, 7, 0, 2), Foreground = Lime, Background = AppearancePreferences.Brush("SurfaceAlt") });
        if (failed) reply.Children.Add(Text(supporterDraftError, 12, Muted));
        // Draft, edit and send actions appear only for rows that are neither sent nor in flight.
        if (!sent && !sending)
        {
            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var draft = ProcessingButton(drafting ? "Drafting…" : hasDraft ? "Regenerate" : "Draft reply", () => GenerateSupporter(comment));
            CompactSupporterAction(draft);
            draft.IsEnabled = !supporterWorking;
            actions.Children.Add(draft);
            if (hasDraft)
            {
                var edit = Button("Edit", () => EditRealSupporter(comment, Window.GetWindow(reply)));
                CompactSupporterAction(edit);
                edit.IsEnabled = !supporterWorking;
                actions.Children.Add(edit);
                var approve = ProcessingButton("Approve & send", () => SendSupporter(comment, Window.GetWindow(reply)), true);
                CompactSupporterAction(approve);
                // Sending also needs reply permission on the platform connection; the tooltip
                // explains why the button is disabled.
                approve.IsEnabled = !supporterWorking && comment.CanReply;
                approve.ToolTip = comment.CanReply ? "Review this exact reply before sending" : "Reconnect this platform with reply permission";
                actions.Children.Add(approve);
            }
            reply.Children.Add(actions);
        }
        // In-flight rows get a refresh instead of a resend, so a reply whose delivery is uncertain
        // is not posted twice.
        if (!sent && sending)
        {
            var check = ProcessingButton("Check delivery", () => RefreshSupporters());
            CompactSupporterAction(check);
            check.HorizontalAlignment = HorizontalAlignment.Left;
            check.ToolTip = "Look for your reply on the platform";
            reply.Children.Add(check);
        }
        var pair = (FrameworkElement)SupporterPair(SupporterProfile(comment.Author, comment.AuthorAvatarUrl, row), SupporterCreatorProfile(comment, reply));
        // The comment key is stored in Tag so the pair can be matched to its comment.
        pair.Tag = comment.Key; return pair;
    }

    /// <summary>
    /// Drafts one reply and stores it only if the comment was not edited while the draft was being
    /// generated.
    /// </summary>
    private async Task GenerateSupporter(SupporterComment comment)
    {
        // Clears any earlier error before rendering, so the row switches straight to "Drafting…".
        if (supporterWorking) return; supporterWorking = true; supporterDraftKey = Wid + "|" + comment.Key; supporterDraftErrorKey = supporterDraftError = ""; Render();
        // Workspace and key are captured so later writes go to the comment's own workspace even if
        // the user switches away during the awaits.
        string workspace = Wid, key = comment.Key;
        try
        {
            // The Edited stamp is read before any await and checked again inside the store edit
            // below.
            var expectedEdit = comment.Edited; var settings = state.SettingsFor(workspace);
            var authorization = SupporterDraftAssistant.Snapshot(comment, settings, workspace);
            // Task.FromResult only wraps the prompt that is built synchronously.
            string prompt = await Task.FromResult(SupporterDraftAssistant.Prompt(settings, comment));
            string draft = await SupporterDraftAssistant.GenerateAsync(prompt, authorization);
            // The draft is stored only if Edited still matches. Any "Sending" or "Unconfirmed"
            // state is cleared so the row becomes sendable again, and saved stays null when
            // nothing was written.
            SupporterComment saved = null; SupporterStore.Edit(workspace, key, c => { if (c.Edited == expectedEdit) { c.Draft = draft; c.DraftVersion = SupporterDraftAssistant.Version; c.DeliveryError = ""; c.SendState = c.SendState == "Sending" || c.SendState == "Unconfirmed" ? "" : c.SendState; saved = c; } });
            // On a stamp mismatch the comment is flagged for attention and the method returns; the
            // finally block still resets the flags and refreshes.
            if (saved == null) { supporterDraftError = "The reply changed while drafting. Draft it again from the current conversation."; SupporterStore.Edit(workspace, key, c => c.NeedsAttention = true); return; }
            MergePendingReply(comment, saved);
        }
        catch (Exception ex) { supporterDraftErrorKey = Wid + "|" + key; supporterDraftError = ex is SecureFetch.Security || ex is SecureFetch.LimitExceeded || ex is NotSupportedException || ex is UnauthorizedAccessException ? SupporterReplyState.GenerationFailure(ex) : "Draft generation failed."; SupporterStore.Edit(workspace, key, c => c.NeedsAttention = true); }
        finally { supporterWorking = false; supporterDraftKey = ""; if (Wid == workspace && SupporterViewActive) { RefreshSupporterViews(); Render(); } }
    }
    /// <summary>
    /// Drafts replies in sequence for stored comments until one fails.
    /// </summary>
    private async Task DraftSupporterBatch()
    {
        if (supporterWorking) return; supporterWorking = true; supporterNotice = "Preparing AI replies…"; Render();
        string workspace = Wid;
        try
        {
            var settings = state.SettingsFor(workspace);
            // Skips TikTok and picks comments flagged for attention or with neither a sent id nor
            // a draft. Flagged ones come first, then the oldest, with at most 100 per run.
            var comments = SupporterStore.Load(workspace).Comments.Where(c => c.Platform != "TikTok" && (c.NeedsAttention || string.IsNullOrEmpty(c.SentId) && string.IsNullOrEmpty(c.Draft))).OrderBy(c => c.NeedsAttention ? 0 : 1).ThenBy(c => c.CreatedUtc).Take(100).ToList();
            // Counts rows whose generation succeeded, even when the guarded write below was
            // skipped.
            int complete = 0;
            foreach (var row in comments)
            {
                // Points the drafting key at the current row so its card shows progress while the
                // batch runs.
                supporterDraftKey = workspace + "|" + row.Key; supporterNotice = row.NeedsAttention ? "Fixing failed automatic reply…" : "Preparing AI replies…"; UpdateSupporterRefreshStatus(); Render();
                try
                {
                    var authorization = SupporterDraftAssistant.Snapshot(row, settings, workspace);
                    string prompt = SupporterDraftAssistant.Prompt(settings, row); string expectedEdit = row.Edited;
                    string draft = await SupporterDraftAssistant.GenerateAsync(prompt, authorization); supporterDraftError = "";
                    // Besides the unchanged Edited stamp, the write needs the comment still to be
                    // unsent, so a reply sent meanwhile is never overwritten by a draft.
                    SupporterStore.Edit(workspace, row.Key, c => { if (c.Edited == expectedEdit && string.IsNullOrEmpty(c.SentId)) { c.Draft = draft; c.DraftVersion = SupporterDraftAssistant.Version; c.DeliveryError = ""; c.SendState = c.SendState == "Sending" || c.SendState == "Unconfirmed" ? "" : c.SendState; } });
                    complete++;
                }
                catch (Exception ex)
                {
                    supporterDraftErrorKey = workspace + "|" + row.Key;
                    supporterDraftError = ex is SecureFetch.Security || ex is SecureFetch.LimitExceeded || ex is NotSupportedException || ex is UnauthorizedAccessException ? SupporterReplyState.GenerationFailure(ex) : "Draft generation failed.";
                    SupporterStore.Edit(workspace, row.Key, c => c.NeedsAttention = true);
                    supporterNotice = "Draft generation stopped automatically. Review this comment before retrying.";
                    // The first failure ends the batch and leaves the remaining rows untouched.
                    break;
                }
                // Yielding lets the UI process the render between rows.
                Render(); await Task.Yield();
            }
            // The final notice is set only when no row failed: e.g. 0 of 0 gives "no new replies",
            // 3 of 3 gives "Drafts are ready". After a failure the stop message stays.
            if (complete == comments.Count) supporterNotice = complete == 0 ? "There are no new replies to draft." : "Drafts are ready for review.";
        }
        finally { supporterWorking = false; supporterDraftKey = ""; if (Wid == workspace && SupporterViewActive) { RefreshSupporterViews(); Render(); } }
    }

    /// <summary>
    /// Opens the draft editor for a stored comment; the save callback runs RequireEditable inside
    /// the store edit before the trimmed text replaces the draft.
    /// </summary>
    private void EditRealSupporter(SupporterComment comment, Window owner)
    {
        if (supporterWorking) return;
        string workspace = Wid;
        var dialog = SupporterDraftWindow(owner, comment.Platform, comment.Author, comment.Text, comment.Draft, "Save draft", text =>
            SupporterStore.Edit(workspace, comment.Key, saved => { SupporterReplyState.RequireEditable(saved, comment, workspace); saved.Draft = text; }));
        // Views refresh only after a successful save, and only if the workspace is unchanged and
        // the view is still active.
        if (dialog.ShowDialog() == true && workspace == Wid && SupporterViewActive) RefreshSupporterViews();
    }

    /// <summary>
    /// Builds the shared draft editor. persist receives the trimmed text, and the dialog closes
    /// with a true result only if persist does not throw.
    /// </summary>
    private Window SupporterDraftWindow(Window owner, string platform, string author, string comment, string draft, string saveLabel, Action<string> persist)
    {
        var window = (ThemedDialog)Dialog("Edit reply draft", 570, 365);
        window.Owner = owner; window.MinWidth = 340; window.MinHeight = 250;
        window.ShowHeaderBrand = true;
        var root = new DockPanel { Margin = new Thickness(20, 14, 20, 18) }; window.Content = root;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var chip = PlatformChip(platform, null); chip.Margin = new Thickness(0, 0, 7, 0);
        header.Children.Add(chip);
        header.Children.Add(Text(platform + " · " + author, 13, Ink, true));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        // The comment preview is capped at 45 pixels with an ellipsis; the full text is in the
        // tooltip.
        var preview = Text(comment ?? "", 12, Muted); preview.MaxHeight = 45; preview.TextTrimming = TextTrimming.CharacterEllipsis; preview.ToolTip = comment; preview.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(preview, Dock.Top); root.Children.Add(preview);
        // Drafts are limited to 2200 characters.
        var input = new TextBox { Text = draft ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(10) };
        AutomationProperties.SetName(input, "Reply draft");
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(UiIcons.DialogAction("Cancel", window.Close));
        // Text that is empty after trimming is ignored. An exception from persist is shown and
        // keeps the dialog open; otherwise setting DialogResult closes it.
        var save = UiIcons.DialogAction(saveLabel, () => { var value = input.Text.Trim(); if (value.Length == 0) return; try { persist(value); } catch (Exception ex) { UiNotice.Show(window, ex.Message, "Draft could not be saved"); return; } window.DialogResult = true; }, true);
        // The button is disabled for empty or whitespace-only text and is re-checked on every
        // edit.
        save.Margin = new Thickness(8, 0, 0, 0); save.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        input.TextChanged += (_, __) => save.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        buttons.Children.Add(save);
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        // The input is added last so the DockPanel fills the remaining space with it, between the
        // header and the buttons.
        root.Children.Add(input);
        return window;
    }

    /// <summary>
    /// Confirms and sends one reply, using a per-comment send claim so the same draft is never
    /// posted twice.
    /// </summary>
    private async Task SendSupporter(SupporterComment row, Window owner)
    {
        if (supporterWorking) return;
        string workspace = Wid, comment = row.Key;
        var confirm = (ThemedDialog)Dialog("Send this reply?", 500, 330);
        confirm.Owner = owner; confirm.ShowHeaderBrand = true;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Text("Review the exact platform and text before Midnight publishes this public reply.", 13, Ink));
        // The reply as it will be posted, under the connected account's profile.
        panel.Children.Add(new Border { BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 14, 0, 18), Child = new DockPanel { Margin = new Thickness(12), Children = { SupporterCreatorProfile(row, Text(row.Platform + " · " + SupporterReplyState.SanitizeDraft(row.Draft), 13, Ink)) } } });
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Button("Cancel", () => confirm.Close()));
        // The busy flag is set as soon as the user confirms, so other actions are blocked before
        // the dialog returns.
        var send = UiIcons.DialogAction("Send reply", () => { supporterWorking = true; confirm.DialogResult = true; }, true); send.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(send);
        panel.Children.Add(buttons); confirm.Content = panel;
        if (confirm.ShowDialog() != true) return;
        // If the workspace changed or the view closed during the dialog, the busy flag is reset
        // and nothing is sent.
        if (Wid != workspace || !SupporterViewActive) { supporterWorking = false; return; }
        string sentId = "", error = "", provider = row.Platform, sentText = "", claim = "", text = "";
        bool shouldSend = false;
        // A new claim id is stored only when no claim exists. That claim moves the comment to
        // "Sending" and fixes the cleaned draft as the text to send. If a claim already exists,
        // nothing is sent and the views just refresh.
        SupporterStore.Edit(workspace, comment, c => { if (string.IsNullOrEmpty(c.SendClaim)) { shouldSend = true; c.Draft = SupporterReplyState.SanitizeDraft(c.Draft); c.SendClaim = claim = Guid.NewGuid().ToString("N"); c.SendState = "Sending"; text = c.Draft ?? ""; } }); if (!shouldSend) { supporterWorking = false; if (SupporterViewActive && Wid == workspace) { RefreshSupporterViews(); Render(); } return; }
        UpdateSupporterRefreshStatus(); Render();
        try
        {
            var settings = state.SettingsFor(workspace);
            // Other platforms throw here, so the catch below turns them into an error message.
            if (row.Platform != "YouTube" && row.Platform != "Facebook" && row.Platform != "Instagram") throw new NotSupportedException(row.Platform + " public reply sending is not available in this app release.");
            // The connected accounts send: YouTube through the workspace's Google connection,
            // Facebook and Instagram through its Meta connection.
            sentId = row.Platform == "YouTube"
                ? await AccountConnections.SendCommentReplyAsync(workspace, row, text, System.Threading.CancellationToken.None)
                : await MetaClient().SendCommentReplyAsync(workspace, row, text, System.Threading.CancellationToken.None);
            provider = "";
            // A null id from the provider becomes empty, which the final write treats as not sent.
            sentId = sentId ?? "";
            sentText = text.Trim();
        }
        catch (Exception ex) { error = ReplySendException(ex) ? SupporterReplyState.SendFailure(ex) : ex is HttpRequestException || ex is TaskCanceledException ? SupporterReplyState.DeliveryUnknown : "The reply could not be sent."; }
        // The result is written only if the comment is still in flight under this call's claim. A
        // non-empty id marks it Sent. An unknown delivery marks it "Unconfirmed" and keeps the
        // claim, which blocks resending. Any other outcome, an empty id without an exception
        // included, marks it Failed and clears the claim so it can be retried.
        SupporterStore.Edit(workspace, comment, c => { if ((c.SendState != "Sending" && c.SendState != "Unconfirmed") || c.SendClaim != claim) return; if (!string.IsNullOrEmpty(sentId)) { c.Responded = true; c.Success = true; c.Response = sentText; c.SentId = sentId; c.SendState = "Sent"; c.SentText = sentText; c.SendClaim = ""; } else if (error == SupporterReplyState.DeliveryUnknown) c.SendState = "Unconfirmed"; else { c.Success = false; c.Response = ""; c.Error = error; c.Draft = SupporterReplyState.SanitizeDraft(c.Draft); c.SendState = "Failed"; c.SendClaim = c.SentText = ""; } });
        supporterWorking = false; if (Wid == workspace && SupporterViewActive) { RefreshSupporterViews(); Render(); }
    }

    /// <summary>
    /// Builds a demo conversation pair; sent samples show no actions.
    /// </summary>
    private UIElement SupporterRow(SupporterConversation conversation)
    {
        var comment = new StackPanel();
        comment.Children.Add(SupporterCommentHeader(conversation.Name, conversation.Platform, conversation.Age));
        var body = Text(conversation.Comment, 12, Ink); body.Margin = new Thickness(0, 3, 0, 0); comment.Children.Add(body);
        var post = Text(conversation.Post, 11, Muted); post.Margin = new Thickness(0, 3, 0, 0);
        post.TextWrapping = TextWrapping.NoWrap; post.TextTrimming = TextTrimming.CharacterEllipsis; post.ToolTip = conversation.Post; comment.Children.Add(post);
        var reply = new StackPanel();
        reply.Children.Add(Text("↳ AI reply · " + (conversation.Sent ? "Sent (sample)" : "Ready for review"), 11, conversation.Sent ? AppearancePreferences.Brush("Success") : Muted));
        var replyBody = Text(conversation.Reply, 12, Ink); replyBody.Margin = new Thickness(0, 3, 0, 0); reply.Children.Add(replyBody);
        if (!conversation.Sent)
        {
            // Falls back to the main window as owner when the reply panel has no window yet.
            var edit = Button("Edit draft", () => EditSupporterDraft(conversation, Window.GetWindow(reply) ?? this));
            CompactSupporterAction(edit);
            edit.HorizontalAlignment = HorizontalAlignment.Left;
            edit.Margin = new Thickness(0, 6, 0, 0); reply.Children.Add(edit);
        }
        return SupporterPair(SupporterProfile(conversation.Name, null, comment), SupporterProfile("Demo creator", null, reply));
    }

    private void EditSupporterDraft(SupporterConversation conversation, Window owner)
    {
        // Demo drafts are stored only on the in-memory conversation, never in the store.
        var dialog = SupporterDraftWindow(owner, conversation.Platform, conversation.Name, conversation.Comment, conversation.Reply, "Keep demo draft", text => conversation.Reply = text);
        if (dialog.ShowDialog() == true) Render();
    }

    /// <summary>
    /// Adds one radio button for an automation mode; any stored mode other than "Draft" or "Send"
    /// shows as "Off".
    /// </summary>
    private void AddSupporterMode(WrapPanel panel, string value, string label, string hint)
    {
        string workspace = Wid;
        var settings = state.SettingsFor(workspace);
        var current = settings.SupporterAutomationMode;
        var button = new RadioButton { Content = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), IsChecked = value == current || (value == "Off" && current != "Draft" && current != "Send"), ToolTip = hint };
        // Ignored after a workspace switch. Choosing Draft or Send with no AI provider saves
        // nothing and opens the voice dialog instead; a saved change also clears any pause reason.
        button.Checked += (_, __) => { if (workspace != Wid) return; if (value != "Off" && (string.IsNullOrWhiteSpace(settings.Provider) || settings.Provider == "None")) { Render(); SupporterVoice(); return; } settings.SupporterAutomationMode = value; settings.SupporterAutomationPauseReason = null; Save(); supporterNotice = value == "Off" ? "Automatic replies are off." : value == "Draft" ? "New AI drafts will wait for your approval." : "Automatic sending is on for this creator."; Render(); };
        panel.Children.Add(button);
    }

    /// <summary>
    /// Opens the voice and automation dialog for the current workspace's settings.
    /// </summary>
    private void SupporterVoice()
    {
        string workspace = Wid; var settings = state.SettingsFor(workspace);
        var window = (ThemedDialog)Dialog("Voice & automation", 580, 420); window.ShowHeaderBrand = true; window.SizeToContent = SizeToContent.Height;
        var panel = new StackPanel { Margin = new Thickness(24) }; window.Content = panel;
        bool aiReady = !string.IsNullOrWhiteSpace(settings.Provider) && settings.Provider != "None";
        var summary = Text(aiReady ? settings.Provider + " · " + settings.ProviderModel + " · Your saved creator voice" : "Connect your AI provider in AI & voice settings to enable automatic replies.", 11, Muted);
        summary.Margin = new Thickness(0, 6, 0, 18); panel.Children.Add(summary);
        panel.Children.Add(Text("Reply mode", 12, Ink, true));
        // Index mapping: "Send" is 2, "Draft" is 1, and anything else is 0 (manual).
        var modes = new ComboBox { ItemsSource = new[] { "Manual replies", "Automatically draft · I approve sending", "Automatically draft and send" }, SelectedIndex = settings.SupporterAutomationMode == "Send" ? 2 : settings.SupporterAutomationMode == "Draft" ? 1 : 0, Margin = new Thickness(0, 8, 0, 14) };
        panel.Children.Add(modes);
        panel.Children.Add(Text("For this creator only. While Supporters or its pinned focus view is open, Midnight checks every minute and handles up to 10 unanswered comments per check. Comment text and post captions go to your saved AI provider. Existing replies are skipped; uncertain sends pause automation.", 11, Muted));
        if (!string.IsNullOrEmpty(settings.SupporterAutomationPauseReason))
            panel.Children.Add(Text("Paused: " + settings.SupporterAutomationPauseReason, 12, Muted));
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        // Saves the mode, clears the pause reason and closes the window before awaiting. For a
        // non-Off mode it opens the voice settings if no provider is set, otherwise it starts a
        // batch draft for the connected accounts.
        var save = ProcessingButton("Save changes", async () => { settings.SupporterAutomationMode = modes.SelectedIndex == 2 ? "Send" : modes.SelectedIndex == 1 ? "Draft" : "Off"; settings.SupporterAutomationPauseReason = null; Save(); supporterNotice = settings.SupporterAutomationMode == "Off" ? "Automatic replies are off." : settings.SupporterAutomationMode == "Draft" ? "New AI drafts will wait for your approval." : "Automatic sending is on."; Render(); window.Close(); if (settings.SupporterAutomationMode != "Off") { if (string.IsNullOrWhiteSpace(settings.Provider) || settings.Provider == "None") Voice(); else await DraftSupporterBatch(Wid, SupporterAccounts(), System.Threading.CancellationToken.None); } }, true);
        // Without an AI provider, only manual mode can be saved.
        save.IsEnabled = aiReady || modes.SelectedIndex == 0; modes.SelectionChanged += (_, __) => save.IsEnabled = aiReady || modes.SelectedIndex == 0;
        var extra = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Pausing is offered only while automation is on; it switches to "Off" and records why.
        if (settings.SupporterAutomationMode == "Draft" || settings.SupporterAutomationMode == "Send") extra.Children.Add(Button("Pause automation", () => { settings.SupporterAutomationMode = "Off"; settings.SupporterAutomationPauseReason = "Paused from Supporters"; Save(); window.Close(); Render(); }));
        extra.Children.Add(Button("AI & voice settings", () => { window.Close(); Voice(); }));
        panel.Children.Add(extra); actions.Children.Add(Button("Cancel", () => window.Close()));
        actions.Children.Add(save); panel.Children.Add(actions); window.ShowDialog();
    }
    }
}
