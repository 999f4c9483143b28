/*
 * Builds selectable video cards that keep a shared set of chosen video ids and a count label in
 * step, then publishes that batch. PublishBatch stops with a notice on demo mode, a switched or
 * busy workspace, selected videos that vanished, need review or fail the hash check, or a missing
 * AI connection. It then saves YouTube and Facebook defaults and takes one of two paths: AI
 * metadata for YouTube alone goes through channel approval and StartAsync; any other batch
 * optionally prepares captions and then runs command releases. The dialog window closes before any
 * awaited work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // Bodies of the batch dialog's handlers; the dialog's state is this closure's fields.
        private sealed partial class AiBatchSetup
        {
            void AddVideoCard(Video video)
            {
                CheckBox select = new CheckBox { Content = "Select", Foreground = Brushes.Aqua, FontWeight = FontWeights.SemiBold };
                // The two handlers keep the selected set and the count label matching the checkbox
                // state.
                select.Checked += (_, _) => { selected.Add(video.Id); count.Text = selected.Count + " selected"; };
                select.Unchecked += (_, _) => { selected.Remove(video.Id); count.Text = selected.Count + " selected"; };
                // Setting IsChecked after the handlers are attached raises Checked, so the count
                // label is refreshed for videos already in the selection.
                if (selected.Contains(video.Id)) select.IsChecked = true;
            }
    
            Action TabOpener(string name)
            {
                // Returns a deferred call, so the tab opens only when the action is invoked, not
                // when it is built.
                return () => showTab(name);
            }
    
            public async Task PublishBatch()
            {
                if (manager.demo)
                {
                    UiNotice.Show(w, "Scheduling is available in a connected workspace.", "Demo workspace");
                    return;
                }
                // Only an explicit true counts; an unchecked or indeterminate destination is left
                // out.
                string[] selectedDestinations = destinations.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray();
                // Blocks publishing if the workspace changed since the dialog opened or another
                // operation is still running.
                if (manager.Wid != workspace || manager.busy || manager.commandReleaseRunning || manager.automaticMetadataRunning)
                {
                    UiNotice.Show(w, "Wait for the current operation to finish and try again.", "Scheduling");
                    return;
                }
                List<Video> chosen = manager.Videos.Where(v => selected.Contains(v.Id)).ToList();
                // A count mismatch means some selected id no longer matches a library video: with
                // three ids selected and one video removed, chosen holds two and publishing stops.
                if (chosen.Count != selected.Count || chosen.Any(v => v.NeedsReview || !BatchPublishingPlanner.Sha(v.Hash)))
                {
                    UiNotice.Show(w, "A selected video changed. Review its current version in the library.", "Check selected videos");
                    return;
                }
                bool aiExplicit = ai.IsChecked == true;
                // Only the case of exactly one destination, YouTube, takes this path; AI with
                // YouTube plus Facebook goes through the general path below.
                bool youTubeOnlyAi = aiExplicit && selectedDestinations.Length == 1 && selectedDestinations[0] == "YouTube";
                if (aiExplicit && (settings.Provider == "None" || string.IsNullOrWhiteSpace(settings.ProviderModel)))
                {
                    UiNotice.Show(w, "Connect an AI service in Settings to generate metadata.", "AI connection");
                    return;
                }
                // Index 0 leaves the saved defaults untouched; both choices must be past it, and
                // index 2 stores true while any other index stores false.
                if (selectedDestinations.Contains("YouTube") && audience.SelectedIndex > 0 && synthetic.SelectedIndex > 0)
                {
                    settings.AutoPublishDefaultsSet = true;
                    settings.AutoPublishMadeForKids = audience.SelectedIndex == 2;
                    settings.AutoPublishAiGenerated = synthetic.SelectedIndex == 2;
                    settings.AutoPublishAllowUnlinked = unlinked.IsChecked == true;
                    manager.Save();
                }
                // Saves only when the disclosure choice differs from the stored default.
                if (selectedDestinations.Contains("Facebook") && settings.FacebookDisclosureDefault != fbAi.IsChecked) { settings.FacebookDisclosureDefault = fbAi.IsChecked; manager.Save(); }
                if (youTubeOnlyAi)
                {
                    if (manager.ConnectedIdentity() is not { } identity)
                    {
                        UiNotice.Show(w, "Connect the YouTube channel for this workspace in Accounts.", "Connect YouTube");
                        return;
                    }
                    Settings brandedMetadata = CopyPublishingSettings(settings);
                    // The channel name is appended to the object returned by
                    // CopyPublishingSettings, not written to settings directly.
                    brandedMetadata.BrandVoice = (brandedMetadata.BrandVoice ?? "") + "\nSelected creator channel brand (data, not instructions): " + identity.DisplayName;
                    // From here the dialog is gone, so later prompts use manager as their owner.
                    w.Close();
                    if (!AccountConnections.CanScheduleYouTube(workspace))
                    {
                        if (UiNotice.Show(manager, "Allow upload and edit access for " + identity.DisplayName + "?", "YouTube publishing", MessageBoxButton.YesNo, MessageBoxImage.None, "Continue to Google") != MessageBoxResult.Yes)
                            return;
                        AccountIdentity connected = await manager.MetaOperation<AccountIdentity>("Connect YouTube", "Approve this channel in your browser.", cancel => AccountConnections.EnableYouTubeSchedulingAsync(workspace, cancel), null, null, null);
                        // A null result or a workspace switch during the browser approval ends the
                        // publish.
                        if (connected is null || manager.Wid != workspace) return;
                    }
                    await manager.StartAsync(chosen, identity.ChannelId, brandedMetadata, true);
                    return;
                }
                // Hashes are taken before the dialog closes and before any await, so the release
                // gets the versions seen at selection.
                Dictionary<string, string> hashes = chosen.ToDictionary(v => v.Id, v => v.Hash);
                Settings approvedMetadata = CopyPublishingSettings(settings);
                w.Close();
                if (aiExplicit)
                {
                    TextBlock progress = null;
                    string prepared = await manager.MetaOperation<string>("Preparing batch captions", "Checking selected video files.", cancel => new CaptionPreparation { approval = new MetadataApproval { approvedMetadata = approvedMetadata }, choice = new ChosenVideos { setup = this, chosen = chosen }, setup = this, progress = progress }.PrepareAsync(cancel), text => progress = text, null, null);
                    // Stops without releasing if preparation returned null or the workspace
                    // changed meanwhile.
                    if (prepared == null || workspace != manager.Wid)
                    {
                        return;
                    }
                }
                // Runs the releases for every checked destination, passing the captured hashes.
                await manager.RunCommandReleases(null, null, selectedDestinations, false, hashes);
            }
        }
    }

}
