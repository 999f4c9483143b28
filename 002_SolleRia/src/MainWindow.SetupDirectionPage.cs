/*
 * Builds the setup step where a creator picks a topic and tones and sees them as a sample post
 * inside a phone-sized Reels/Shorts preview card. It also adds buttons that hand off to an
 * external studio app, and per-platform delete actions for posts on Facebook, Instagram and
 * TikTok. On the setup page, topic chips, tone chips and the format switch share the closures
 * updateExample and switchFormat, which rewrite the preview caption and icon rail. Each delete
 * helper adds its button only when every destination row for that platform points at one account
 * and one post, and that account matches the live connected identity.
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
        /// <summary>
        /// Lays out a 3:2 grid: the direction editor with topic and tone chips on the left, and the
        /// preview card with its format switch on the right. The "Save &amp; continue" button is
        /// appended to actions.
        /// </summary>
        private void SetupDirectionPage(StackPanel body, WrapPanel actions, Settings settings) {
            body.Children.Add(SetupHint("Pick a starting point, then make it your own."));
            var split = new Grid();
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            body.Children.Add(split);
            var controls = new StackPanel { Margin = new Thickness(0, 0, 20, 0) }; split.Children.Add(controls);
            var topics = new WrapPanel(); controls.Children.Add(topics);
            // A BrandVoice still equal to a fresh Settings default counts as empty, so the box
            // only prefills from BrandVoice when SetupDirection is null and the user had
            // customised it.
            string oldDefault = settings.BrandVoice == new Settings().BrandVoice ? "" : settings.BrandVoice;
            var direction = Input(settings.SetupDirection ?? oldDefault);
            direction.Height = 76; direction.AcceptsReturn = true; direction.TextWrapping = TextWrapping.Wrap;
            // Every keystroke is copied into settings, so the direction survives leaving the page
            // even without pressing Save.
            direction.TextChanged += delegate { settings.SetupDirection = direction.Text; };
            controls.Children.Add(direction);
            var samples = new Dictionary<string, string> {
                { "Food & cooking", "Share approachable recipes and everyday kitchen tips." },
                { "Gaming", "Share gameplay highlights and tips with other players." },
                { "Lifestyle", "Share moments and ideas from everyday life." },
                { "Comedy", "Tell stories with humor and a personal point of view." },
                { "Education", "Teach one practical idea in each video." },
                { "Something else", "" }
            };
            // Declared null up front because the topic chips are built before the closure is
            // assigned further down, hence the null check inside the chip handler.
            Action updateExample = null;
            foreach (var topicChoice in samples) {
                string name = topicChoice.Key, prompt = topicChoice.Value;
                var chip = Button(name, delegate {
                    // Choosing a topic overwrites whatever was typed with that topic's sample
                    // prompt; "Something else" clears the box.
                    settings.SetupTopic = name; direction.Text = prompt;
                    if (updateExample != null) updateExample();
                    // Restyles every topic chip, so exactly the clicked one (matched by its string
                    // Content) shows as selected.
                    foreach (Button candidate in topics.Children) StyleSetupChip(candidate, Equals(candidate.Content, name));
                    direction.Focus();
                }, false);
                StyleSetupChip(chip, settings.SetupTopic == name); topics.Children.Add(chip);
            }

            controls.Children.Add(Text("How should you sound?", 12, Ink, true));
            var tones = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; controls.Children.Add(tones);
            // The tone handlers and updateExample call Contains and Remove on this list, so it
            // must exist before either runs.
            if (settings.SetupTones == null) settings.SetupTones = new List<string>();
            var exampleColumn = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(exampleColumn, 1);
            split.Children.Add(exampleColumn);
            var formats = new UniformGrid { Rows = 1, Columns = 2, Width = 171, Margin = new Thickness(0, 0, 0, 6) };
            exampleColumn.Children.Add(formats);
            // The clip rounds the card's corners with a radius of 10 to match its 171×304 size.
            var previewCard = new Grid { Width = 171, Height = 304, Background = Hex("#192332"), Clip = new RectangleGeometry(new Rect(0, 0, 171, 304), 10, 10) };
            exampleColumn.Children.Add(previewCard);
            var frameHolder = new Border { ClipToBounds = true };
            previewCard.Children.Add(frameHolder);
            // If the embedded artwork is missing the frame holder simply stays empty.
            using (var artwork = GetType().Assembly.GetManifestResourceStream("Midnight.SetupKitchen.jpg")) if (artwork != null) {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the image stays valid after the
                // using block disposes it; Freeze makes it immutable.
                image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = artwork; image.EndInit(); image.Freeze();
                frameHolder.Child = new Image { Source = image, Stretch = Stretch.UniformToFill };
            }
            // Falls back to the first library video when the saved id is not found; null when the
            // library is empty.
            Video selected = Videos.FirstOrDefault(candidate => candidate.Id == settings.SetupVideoId) ?? Videos.FirstOrDefault();
            // A real video frame is used only outside demo mode and when the file is still on
            // disk.
            if (!demo && selected != null && File.Exists(selected.Path)) ApplyFrame(frameHolder, selected, true);
            // Vertical scrim: alpha 125 at the top behind the title, clear by 30%, then up to
            // alpha 235 at the bottom so the white account line and caption stay readable.
            var scrim = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            scrim.GradientStops.Add(new GradientStop(Color.FromArgb(125, 0, 0, 0), 0));
            scrim.GradientStops.Add(new GradientStop(Colors.Transparent, .30));
            scrim.GradientStops.Add(new GradientStop(Color.FromArgb(24, 0, 0, 0), .50));
            scrim.GradientStops.Add(new GradientStop(Color.FromArgb(235, 0, 0, 0), 1));
            previewCard.Children.Add(new Border { Background = scrim });
            var platformTitle = Text("", 16, Brushes.White, true);
            platformTitle.Margin = new Thickness(12, 10, 0, 0);
            platformTitle.VerticalAlignment = VerticalAlignment.Top;
            previewCard.Children.Add(platformTitle);
            var rail = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 38, 9, 0) };
            previewCard.Children.Add(rail);
            var account = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(11, 0, 11, 12) };
            // Requires the current workspace Wid to be present in state.Workspaces, since First
            // throws when nothing matches.
            string workspaceName = CalendarWorkspaceName(state.Workspaces.First(w => w.Id == Wid));
            var accountLine = new StackPanel { Orientation = Orientation.Horizontal };
            accountLine.Children.Add(CreatorAvatar(workspaceName, null, 20, null));
            var accountText = Text(workspaceName, AccountBodySize, Brushes.White, true); accountText.Margin = new Thickness(5, 0, 0, 0); accountText.VerticalAlignment = VerticalAlignment.Center;
            accountLine.Children.Add(accountText);
            account.Children.Add(accountLine);
            var caption = Text("", 12, Brushes.White, false); caption.Margin = new Thickness(0, 5, 0, 0);
            account.Children.Add(caption);
            previewCard.Children.Add(account);
            var sampleLabel = Text("Sample post", AccountBodySize, Muted, false);
            sampleLabel.HorizontalAlignment = HorizontalAlignment.Center; sampleLabel.Margin = new Thickness(0, 5, 0, 0);
            exampleColumn.Children.Add(sampleLabel);
            // Switches the card between the Reels and Shorts looks: title text, rail icons, and
            // which format button is selected.
            Action<bool> switchFormat = shorts => {
                platformTitle.Text = shorts ? "Shorts" : "Reels";
                rail.Children.Clear();
                // Shorts uses a "like" icon and Reels a "heart"; comment and share are shared.
                foreach (string iconName in new[] { shorts ? "like" : "heart", "comment", "share" }) {
                    var icon = UiIcons.Create(iconName, 16, Brushes.White); icon.Margin = new Thickness(0, 4, 0, 7); rail.Children.Add(icon);
                }
                foreach (Button option in formats.Children) {
                    StyleSetupChip(option, Equals(option.Tag, shorts));
                    // Runs after StyleSetupChip, which sets its own margin, and overrides it: the
                    // Shorts button gets 3 on the left and the Reels button 3 on the right,
                    // leaving a 6-unit gap between the two columns.
                    option.Margin = Equals(option.Tag, true) ? new Thickness(3, 0, 0, 0) : new Thickness(0, 0, 3, 0);
                }
            };
            // False is added first so Reels fills the left cell of the one-row, two-column grid.
            foreach (bool shorts in new[] { false, true }) {
                string format = shorts ? "Shorts" : "Reels";
                // Each button's Tag holds its bool, which switchFormat compares against to decide
                // selection.
                var option = Button(format, () => switchFormat(shorts), false);
                option.Tag = shorts; option.MinHeight = 30; option.Padding = new Thickness(6, 3, 6, 3);
                option.HorizontalAlignment = HorizontalAlignment.Stretch;
                option.HorizontalContentAlignment = HorizontalAlignment.Center;
                option.VerticalContentAlignment = VerticalAlignment.Center;
                var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var chip = PlatformChip(shorts ? "YouTube" : "Instagram");
                chip.Margin = new Thickness(0, 0, 4, 0);
                line.Children.Add(chip);
                chip.VerticalAlignment = VerticalAlignment.Center;
                var text = Text(shorts ? "Shorts" : "Reels", AccountBodySize, Ink, true);
                text.VerticalAlignment = VerticalAlignment.Center;
                text.Margin = new Thickness(0);
                line.Children.Add(text);
                option.Content = line;
                AutomationProperties.SetName(option, shorts ? "YouTube Short preview" : "Instagram Reel preview");
                formats.Children.Add(option);
            }
            // Called only after both buttons exist, so the initial Reels state also styles them.
            switchFormat(false);
            var examples = new Dictionary<string, string[]> {
                { "Food & cooking", new[] { "Pull up a chair. There’s pasta for one more.", "Dinner for two. Parmesan for six.", "Save a cup of pasta water before you drain it." } },
                { "Gaming", new[] { "One more round with my favorite squad.", "I had a plan. The boss had a second phase.", "Watch the dodge just before the last hit." } },
                { "Lifestyle", new[] { "A little moment from my day, saved for you.", "Today’s plan took a very scenic detour.", "One small change made this morning easier." } },
                { "Education", new[] { "Let’s work through this one together.", "One tiny detail did all the heavy lifting.", "Try this step first, then compare the result." } },
                { "Comedy", new[] { "We’ve all had a day like this.", "It made sense right up until I tried it.", "Watch what happens when I say yes." } },
                { "Something else", new[] { "Here’s a moment I wanted to share.", "Well, that took a turn.", "Here’s what happened." } }
            };
            // Chooses the preview caption from the topic and tones stored in settings, not from
            // the direction text.
            updateExample = () => {
                string[] choices;
                // A null topic falls back to "Food & cooking"; any topic missing from the table
                // uses "Something else".
                if (!examples.TryGetValue(settings.SetupTopic ?? "Food & cooking", out choices)) choices = examples["Something else"];
                // Playful outranks Direct: tones {Warm, Direct} give index 2, {Direct, Playful}
                // give 1, and none or Warm alone give 0.
                int toneIndex = settings.SetupTones.Contains("Playful") ? 1 : settings.SetupTones.Contains("Direct") ? 2 : 0;
                caption.Text = choices[toneIndex];
            };
            foreach (string tone in new[] { "Warm", "Playful", "Direct" }) {
                // Assigned in two steps so the click handler can refer to its own button when
                // restyling.
                Button chip = null;
                chip = Button(tone, delegate {
                    // Toggles the tone. Remove returns false when the tone was absent, which
                    // triggers the Add. The list keeps click order, and that order appears in the
                    // saved tone sentence.
                    if (!settings.SetupTones.Remove(tone)) settings.SetupTones.Add(tone);
                    StyleSetupChip(chip, settings.SetupTones.Contains(tone));
                    updateExample();
                });
                StyleSetupChip(chip, settings.SetupTones.Contains(tone)); tones.Children.Add(chip);
            }

            // Sets the first caption once topic and tone state are in place.
            updateExample();
            actions.Children.Add(Button("Save & continue", delegate {
                var details = new List<string>();
                // The text box is read directly here; settings.SetupDirection holds the same
                // value.
                if (!string.IsNullOrWhiteSpace(direction.Text)) details.Add(direction.Text.Trim());
                if (settings.SetupTones.Count > 0) details.Add("Tone: " + string.Join(", ", settings.SetupTones) + ".");
                // For example, direction "Teach one practical idea in each video." with tones
                // [Warm, Direct] gives "Teach one practical idea in each video. Tone: Warm,
                // Direct." When both are empty, BrandVoice is left unchanged.
                if (details.Count > 0) settings.BrandVoice = string.Join(" ", details);
                GoToSetupStep(3);
            }, true));
        }

        /// <summary>
        /// Also resets the margin, so callers that need a different margin must set it afterwards.
        /// </summary>
        private void StyleSetupChip(Button chip, bool selected) {
            chip.Margin = new Thickness(0, 0, 6, 6);
            ThemeResources.SetButtonSelection(chip, selected);
        }

        /// <summary>
        /// Adds a row with three actions: open the studio app, open a saved studio project, and
        /// import a finished export. A hint explaining the round trip goes below the row.
        /// </summary>
        private void AddStudioHandoff(Panel panel, string workspace) {
            var row = new WrapPanel();
            row.Children.Add(Button("Open MM Studio", delegate { OpenStudio(workspace, false); }));
            row.Children.Add(Button("Open Studio project…", delegate { OpenStudio(workspace, true); }));
            row.Children.Add(Button("Import Studio export…", delegate {
                ChooseVideoFiles("Import a finished Studio export", false);
            }));
            panel.Children.Add(row);
            panel.Children.Add(Text("After editing, export your video in Studio and import it into this creator’s library.", 12, Muted, false));
        }
        private void OpenStudio(string workspace, bool savedProject) {
            // The default install location checked first lies under the user's desktop folder.
            string jdtInstalled = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "JD_Tool_Admin", "JDT Recorder", "JR Studio.exe");
            // Supplies the preference registry key, the license feature, two file pickers
            // (project, then application) and a launcher that starts the resulting process.
            StudioHandoff.OpenWithPreference(workspace, savedProject, jdtInstalled,
                "HKEY_CURRENT_USER\\Software\\SolleRia",
                DesktopLicense.Feature,
                () => PickStudioFile("Open a saved Studio project", "MM Studio projects|*.jrstudio"),
                () => PickStudioFile("Locate the installed JR Studio application", "JR Studio|JR Studio.exe"),
                info => { Process.Start(info); });
        }
        private string PickStudioFile(string title, string filter) {
            var dialog = new OpenFileDialog { Title = title, Filter = filter,
                CheckFileExists = true, Multiselect = false };
            // Returns the chosen path, or null when the dialog is cancelled or closed.
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }
        /// <summary>
        /// Returns true only when the delete button was added, so callers can tell whether a
        /// Facebook deletion is offered.
        /// </summary>
        private bool AddFacebookDeleteAction(string workspace, List<VisualBoardCard> parts, TextBlock instruction,
                                            WrapPanel actions, Window dialog) {
            // Only offered for the active workspace and never in demo mode.
            if (demo || workspace != Wid) return false;
            var facebookRows = parts.SelectMany(part => part.Destinations).Where(destination => destination.Platform == "Facebook").ToList();
            // Every Facebook row must be verified and timestamped, come from platform-api or
            // native-verified provenance, and be Published or Scheduled. A single failing row
            // suppresses the action.
            if (facebookRows.Count == 0 || facebookRows.Any(receipt => !receipt.Verified || !receipt.Utc.HasValue || (receipt.Provenance != "platform-api"
                                                                          && receipt.Provenance != "native-verified")
                                                                      || (receipt.Status != "Published" && receipt.Status != "Scheduled")))
                return false;
            var first = facebookRows[0];
            string pageId = first.AccountId;
            // A null post id here means no exact post could be derived, and no button is added.
            string post = FacebookOwnedDeletion.ExactPostId(pageId, first.Id);
            // All rows must share the page and resolve to the same post, so one click deletes a
            // single unambiguous post.
            if (post == null || facebookRows.Any(candidate => candidate.AccountId != pageId || FacebookOwnedDeletion.ExactPostId(pageId, candidate.Id) != post))
                return false;
            var config = MetaConfig();
            // Without a Meta configuration no client call is attempted.
            if (config == null) return false;
            var client = MetaClient();
            var receiptPage = client.GetIdentity(workspace);
            // The page currently connected must be the page recorded on the receipt.
            if (receiptPage == null || receiptPage.PageId != pageId) return false;
            instruction.Text = "Permanently delete this post from " + receiptPage.PageName + " on Facebook?";
            // Carries everything the Delete handler needs. Its button field is filled in after
            // creation because the button itself is built from deletion.Delete.
            var deletion = new FacebookDeletion { first = first, pageId = pageId, post = post, client = client, window = this, workspace = workspace, instruction = instruction, actions = actions, dialog = dialog };
            Button deleteFb = UiIcons.DialogAction("Delete on Facebook", deletion.Delete, true);
            deletion.button = deleteFb;
            actions.Children.Add(deleteFb);
            return true;
        }

        /// <summary>
        /// Adds an Instagram delete button under stricter rules than Facebook: only Published rows
        /// with platform-api provenance qualify. Unlike the Facebook helper, it returns nothing.
        /// </summary>
        private void AddInstagramDeleteAction(string workspace, List<VisualBoardCard> parts,
                                              TextBlock instruction, WrapPanel actions, Window dialog) {
            if (demo || workspace != Wid) return;
            var instagramRows = parts.SelectMany(part => part.Destinations)
                .Where(row => row.Platform == "Instagram").ToList();
            if (instagramRows.Count == 0 || instagramRows.Any(row => !row.Verified || row.Status != "Published" || row.Provenance != "platform-api")) return;
            string account = instagramRows[0].AccountId, media = instagramRows[0].Id;
            // Both the account and media ids must pass the Instagram id check, and every row must
            // repeat them exactly.
            if (!MetaConnectionClient.InstagramObjectId(account) || !MetaConnectionClient.InstagramObjectId(media) ||
                instagramRows.Any(row => row.AccountId != account || row.Id != media)) return;
            var receiptIdentity = MetaIdentity();
            if (receiptIdentity == null || receiptIdentity.InstagramId != account) return;
            // Shows the handle with a single leading @, e.g. "@@name" becomes "@name". It falls
            // back to the raw account id when no username is known.
            string username = string.IsNullOrWhiteSpace(receiptIdentity.InstagramUsername) ? account :
                "@" + receiptIdentity.InstagramUsername.TrimStart('@');
            instruction.Text = "Delete this published post from " + username + " on Instagram?";
            var deletion = new InstagramDeletion { account = account, media = media, window = this, workspace = workspace, instruction = instruction, actions = actions, dialog = dialog };
            Button remove = UiIcons.DialogAction("Delete from Instagram", deletion.Delete, true);
            deletion.remove = remove;
            remove.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(remove);
        }

        /// <summary>
        /// Adds a TikTok delete button when every TikTok row names an account, carries a purely
        /// numeric id of 10 to 30 digits (anchored with \A and \z), and is Published or Scheduled.
        /// </summary>
        private void AddTikTokDeleteAction(string workspace, List<VisualBoardCard> parts,
                                          TextBlock instruction, WrapPanel actions, Window dialog) {
            if (demo || workspace != Wid) return;
            var tikTokRows = parts.SelectMany(part => part.Destinations).Where(row => row.Platform == "TikTok").ToList();
            if (tikTokRows.Count == 0 || tikTokRows.Any(row => string.IsNullOrWhiteSpace(row.AccountId) ||
                !Regex.IsMatch(row.Id ?? "", @"\A[0-9]{10,30}\z") || (row.Status != "Published" && row.Status != "Scheduled"))) return;
            var target = tikTokRows[0];
            // All rows must point at the same account and video id.
            if (tikTokRows.Any(row => row.AccountId != target.AccountId || row.Id != target.Id)) return;
            var client = TikTokClient();
            // No connected TikTok identity means no button.
            var account = client.GetIdentity(workspace); if (account == null) return;
            // The account id sent to the deletion comes from the live identity's OpenId, not from
            // the row.
            string accountId = account.OpenId, video = target.Id;
            // For example: "Permanently delete this scheduled TikTok video from this creator?
            // Video ID …" when no display name is known.
            instruction.Text = "Permanently delete this " + target.Status.ToLowerInvariant() +
                " TikTok video from " + (account.DisplayName ?? "this creator") + "? Video ID " + video + ".";
            var remove = UiIcons.DialogAction("Delete from TikTok",
                () => RunTikTokUploadDeletion(workspace, client, accountId,
                    video, instruction, actions, dialog, target), false);
            remove.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(remove);
        }
    }
}
