/*
 * Builds the metadata step of setup: title, caption, hashtag and keyword fields pre-filled from
 * the video, optional drafting buttons, and Save & finish. One drafting button uses the desktop
 * ChatGPT sign-in and the other uses a configured AI provider. Drafts from any source go through
 * one fill routine, which leaves the fields alone once the creator has edited them. The page
 * stores two handlers in the shared fields setupAutomaticDraft and acceptSetupChatDraft. The
 * returned action clears them, so the caller must run it when leaving the page or later drafts
 * will still reach these controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;

namespace SolleRia {
    public partial class MainWindow : Window {
        private Action SetupMetadataPage(StackPanel body, WrapPanel actions, Video video) {
            body.Children.Add(SetupHint(SourceFilename(video)));
            var fields = new StackPanel { MaxWidth = 660, HorizontalAlignment = HorizontalAlignment.Stretch }; body.Children.Add(fields);
            Func<string, string, TextBox> ControlSample = (label, value) => AddField(fields, label, value);
            TextBox title = ControlSample("Title", video.Title), caption = ControlSample("Caption", video.Caption);
            caption.AcceptsReturn = true; caption.TextWrapping = TextWrapping.Wrap; caption.MinHeight = 70;
            TextBox tags = ControlSample("Hashtags", string.Join(" ", video.Hashtags ?? new List<string>()));
            TextBox keywords = ControlSample("Search keywords (separate with commas)", string.Join(", ", video.SeoTags ?? new List<string>()));
            var feedback = Text("", 12, Muted, false); body.Children.Add(feedback);
            ProgressBar meter = ProcessingMeter(double.NaN); meter.Visibility = Visibility.Collapsed; body.Children.Add(meter);
            Grid owner = setupOverlay;
            Button desktop = null;
            // Only the desktop button is toggled: it is disabled, with a wait cursor, while work
            // runs. If that button does not exist, the call does nothing.
            Action<bool> setWorking = delegate (bool v) { if (desktop != null) { desktop.IsEnabled = !v; desktop.Cursor = v ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow; } };
            Func<Task<VideoReviewMetadata>> draftProvider = null;
            // These initial values are the baseline for deciding whether the creator has started
            // editing.
            string firstTitle = title.Text, firstCaption = caption.Text, firstTags = tags.Text, firstKeywords = keywords.Text;
            Action<VideoReviewMetadata> fill = delegate (VideoReviewMetadata draft) {
                if (draft == null) return;
                // A draft is applied when there is no overlay, when the overlay's Tag is true, or
                // when all four fields still hold their initial text; otherwise the whole draft is
                // dropped. Only the first title and caption candidates are used, and an empty list
                // leaves its field unchanged.
                bool noStartedEdit = owner == null
                    || (owner.Tag != null && (bool)owner.Tag)
                    || (title.Text == firstTitle && caption.Text == firstCaption && tags.Text == firstTags && keywords.Text == firstKeywords);
                if (!noStartedEdit) return;
                if (draft.Titles != null && draft.Titles.Count > 0) title.Text = draft.Titles[0];
                if (draft.Captions != null && draft.Captions.Count > 0) caption.Text = draft.Captions[0];
                if (draft.Hashtags != null && draft.Hashtags.Count > 0) tags.Text = Tally.FormatHashtags(string.Join(" ", draft.Hashtags));
                if (draft.SeoTags != null && draft.SeoTags.Count > 0) keywords.Text = string.Join(", ", draft.SeoTags);
            };
            // Automatic drafts go to ApplierSetupMetadata together with this page's meter,
            // feedback line and fill routine.
            setupAutomaticDraft = (sample, draft) => ApplierSetupMetadata(this, meter, feedback, sample, draft, fill);
            acceptSetupChatDraft = delegate (Video sample, string newTitle, string newCaption) {
                // A chat draft fills this page only for the same video, while the page is still
                // in the shell and its title and caption are untouched, so it never overwrites the
                // creator's typing. The creator saves it here.
                if (!ReferenceEquals(sample, video) || (owner != null && !ReferenceEquals(owner.Parent, shell)) || title.Text != firstTitle || caption.Text != firstCaption) return false;
                title.Text = newTitle;
                caption.Text = newCaption;
                if (feedback != null) feedback.Text = "ChatGPT's draft is ready.";
                return true;
            };
            if (state.Settings.DesktopChatEnabled) {
                desktop = ProcessingButton("Generate with ChatGPT", delegate {
                    // The run is started and the handler returns a completed task at once, so the
                    // button does not wait for the reply. The callbacks report a changed video,
                    // save settings and tally, and show the result text.
                    try { var p = SourceFrames.VisionPrompt(this, video, state.Settings); MonthlyChatGpt.Run(this, state, stateChanged, () => { feedback.Text = "This video changed while ChatGPT was running. Generate again."; }, () => { Settings.Save(state); Tally.Save(state); }, "Write draft publish metadata for the attached creator video.", p, false, r => { feedback.Text = r; }, video, "Waiting for ChatGPT to return draft metadata…"); }
                    catch (Exception error) { feedback.Text = error.Message; }
                    return Task.CompletedTask;
                }); desktop.ToolTip = "Send four sampled frames and your channel voice using this PC’s ChatGPT sign-in."; actions.Children.Add(desktop);
            }
            if (state.Settings.Provider != "None") {
                string service = state.Settings.Provider; Button generate = null, connection = null;
                connection = Button("AI connection", delegate { if (!demo) Integrations.Configure(this, state); });
                Action updateRetry = delegate {
                    // Only a failure recorded for this same video counts. In that case the button
                    // offers a retry in bold red and the AI connection button appears.
                    var error = state.LastFailedMetadataVideoId == video.Id ? state.LastMetadataError : null;
                    bool failed = !string.IsNullOrWhiteSpace(error);
                    feedback.Text = failed ? "Attempt 1 of 2 failed: " + error : "";
                    if (generate != null) { generate.Content = failed ? "Retry with " + service : "Draft with " + service; generate.FontWeight = failed ? FontWeights.Bold : FontWeights.Normal; generate.Foreground = failed ? Hex("#c2221f") : Ink; }
                    if (connection != null) connection.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
                };
                generate = ProcessingButton("Draft with " + service, delegate {
                    // A draftProvider, when set, takes precedence over AssistMetadata; synchronous
                    // errors go to the feedback line.
                    try { if (draftProvider != null) return draftProvider(); return AssistMetadata(video, service, title, caption, tags, keywords, feedback, meter, setWorking, fill); } catch (Exception error) { feedback.Text = error.Message; }
                    return Task.CompletedTask;
                });
                // A click on the connection button also reruns updateRetry, so the retry styling
                // and the button itself follow the current recorded error.
                connection.Click += delegate { updateRetry(); };
                connection.Visibility = Visibility.Collapsed;
                generate.ToolTip = "Shares four sampled frames with your selected AI service. Provider usage charges may apply.";
                actions.Children.Add(connection); actions.Children.Add(generate); updateRetry();
            }
            Action saveMetadata = delegate {
                video.Title = title.Text.Trim(); video.Caption = caption.Text.Trim();
                // Hashtags are normalised by FormatHashtags, then split on spaces with empty
                // pieces dropped.
                video.Hashtags = Tally.FormatHashtags(tags.Text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Keywords are split on commas or semicolons and each piece is normalised, with
                // empty results dropped. Distinct runs after normalisation, so variants that
                // normalise to the same keyword are kept once.
                video.SeoTags = keywords.Text.Split(new[] { ',', ';' }).Select(Integrations.NormalizeKeyword).Where(s=>s.Length>0).Distinct().ToList(); save();
            };
            // Saving runs before finishSetup, so the edits are stored before setup ends.
            var finish = Button("Save & finish", delegate { saveMetadata(); finishSetup(); }, true);
            actions.Children.Add(finish);
            return () => {
                setupAutomaticDraft = null;
                acceptSetupChatDraft = null;
            };
        }
    }
}
