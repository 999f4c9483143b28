/*
 * Fills a calendar entry's poster slot and source area with the best preview it can find for a
 * group of calendar rows, and opens a post in the embedded Studio. CalendarPreviewLoader.OnLoaded
 * tries several sources in turn: an exact local source video, then a library match, then a local
 * fallback frame, an Instagram preview, a playable TikTok hover player, and last any row's cover
 * image. Blocking lookups run through Task.Run, and after each await it checks that sourceArea is
 * still loaded before it touches the UI. A non-null close marks the dialog layout, which adds a
 * margin, skips the Viewbox wrapper and offers calendar source actions. StudioPostOpener checks
 * again that the post's workspace and schedule item still exist before it opens Studio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Per-destination "open in Studio" closure of an older AddMasterVideoActions
        /// (MainWindow.CalendarEntrySources.cs): owner is the window, copy and close that method's parameters, and
        /// key the first row of the destination group, whose link is MasterPostUrl(key).
        /// </summary>
        private sealed partial class StudioPostOpener
        {
            public MainWindow owner;
            public FrameworkElement copy;
            public Action close;
            public MasterEntry key;

            private bool IsPostWorkspace(Workspace w) => w.Id == key.WorkspaceId;

            // The post must still be on its workspace's calendar under the same account.
            private bool IsPostItem(WorkspaceScheduleItem i) => i.Platform == key.Platform && i.AccountId == key.AccountId && i.RemoteId == key.RemoteId;

            /// <summary>
            /// The method is async void, so every failure after the first check has to be caught
            /// here and shown as a notice. In demo mode, or once the post's workspace has been
            /// removed from state, it returns without doing anything.
            /// </summary>
            internal async void OpenInStudio()
            {
                if (owner.demo || !owner.state.Workspaces.Any(IsPostWorkspace))
                {
                    return;
                }
                try
                {
                    string zone = owner.state.Settings.TimeZoneId;
                    // Reads the workspace schedule on the thread pool, using the time zone from
                    // the current settings.
                    WorkspaceScheduleView schedule = await Task.Run(() => WorkspaceScheduleReader.Read(key.WorkspaceId, zone));
                    // The window that holds copy may have closed during the await. In that case
                    // the click is dropped and no error is shown.
                    if (!copy.IsLoaded)
                    {
                        return;
                    }
                    if (!schedule.Items.Any(IsPostItem))
                    {
                        // This exception lands in the catch below and appears as a notice titled,
                        // for example, "Open TikTok post".
                        throw new InvalidOperationException("This post’s connection changed. Refresh the calendar before opening it.");
                    }
                    // Opens only when the post URL maps back to the row's own platform. A mismatch
                    // or an unknown URL returns without a notice.
                    if (MainWindow.EmbeddedMediaPlatform(MasterPostUrl(key)) != key.Platform)
                    {
                        return;
                    }
                    // The calling window is closed first, and then Studio opens on the post's
                    // workspace, platform and URL.
                    close();
                    owner.ShowEmbeddedStudio(key.WorkspaceId, key.Platform, MasterPostUrl(key), false);
                }
                catch (Exception ex)
                {
                    UiNotice.Show(owner, ex.Message, "Open " + key.Platform + " post");
                }
            }
        }

        /// <summary>
        /// Loads one calendar preview when its slot loads. When close is null it uses the compact
        /// layout, and when close is set it uses the dialog layout. displayFallback is an optional
        /// library video whose frame is shown while other previews load.
        /// </summary>
        private sealed class CalendarPreviewLoader
        {
            public MainWindow owner;
            public Border posterSlot;
            public WrapPanel sourceArea;
            public List<MasterEntry> rows;
            public Action close;
            public Video displayFallback;

            public async void OnLoaded(object sender, RoutedEventArgs e)
            {
                // Cleared first so that a second load event does not stack duplicate buttons in
                // the area.
                sourceArea.Children.Clear();
                Video source = null;
                try
                {
                    // IO, access and invalid-operation failures are swallowed. source stays null,
                    // and the library lookup below runs instead.
                    source = await owner.ResolveMasterExactSourceAsync(rows);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidOperationException) { }
                // Becomes true only when the source came from the second lookup. ShowSourcePreview
                // uses it to choose the removed-copy rule and to hide the review button.
                bool libraryMatch = false;
                if (source == null)
                {
                    try
                    {
                        source = await owner.StudioTikTokCalendarSummaryAsync(rows);
                        libraryMatch = source != null;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (InvalidOperationException) { }
                }
                // The lookups can outlast the preview. If sourceArea was unloaded meanwhile,
                // nothing more is added.
                if (!sourceArea.IsLoaded)
                {
                    return;
                }
                if (source != null)
                {
                    ShowSourcePreview(source, libraryMatch);
                    return;
                }

                Border fallbackFrame = null;
                // The fallback frame is used only when the video is neither flagged for review nor
                // removed, every row is in its workspace, and its file is still on disk. It sits
                // in a 64 by 90 frame.
                if (displayFallback != null && !displayFallback.NeedsReview && !displayFallback.RemovedFromLibrary)
                {
                    if (rows.All(r => r.WorkspaceId == displayFallback.WorkspaceId) && File.Exists(displayFallback.Path))
                    {
                        fallbackFrame = new Border();
                        fallbackFrame.Height = 90d;
                        fallbackFrame.Width = 64d;
                        posterSlot.Child = fallbackFrame;
                        owner.ApplyFrame(fallbackFrame, displayFallback, true);
                    }
                }

                MetaObservedPost instagram = null;
                try
                {
                    // Takes the first non-null Instagram preview in row order, working off the UI
                    // thread.
                    instagram = await Task.Run(() => rows.Select(r => MainWindow.InstagramPreview(r)).FirstOrDefault(p => p != null));
                }
                catch (InvalidOperationException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                if (!sourceArea.IsLoaded)
                {
                    return;
                }
                // A true result means the Instagram preview took over the slot, so the TikTok and
                // cover stages are skipped.
                if (owner.AddInstagramPreview(posterSlot, instagram, sourceArea))
                {
                    return;
                }

                // Only the first published TikTok row in the group is considered for the hover
                // player.
                MasterEntry tiktok = rows.FirstOrDefault(r => r.Platform == "TikTok" && r.Status == "Published");
                bool playable = false;
                if (tiktok != null)
                {
                    // Studio-calendar rows that have a post URL count as playable without a
                    // lookup. Other rows need CalendarTikTokVideo to return a video.
                    if (tiktok.Provenance == "studio-calendar" && MainWindow.MasterPostUrl(tiktok) != null)
                    {
                        playable = true;
                    }
                    else
                    {
                        playable = await Task.Run(() => MainWindow.CalendarTikTokVideo(tiktok) != null);
                    }
                }

                if (playable)
                {
                    if (!sourceArea.IsLoaded)
                    {
                        return;
                    }
                    BitmapSource poster = await Task.Run(() => MainWindow.TikTokPoster(tiktok));
                    if (!sourceArea.IsLoaded)
                    {
                        return;
                    }
                    // Sibling covers are searched only when TikTok gave no poster and there is no
                    // fallback frame. The first non-TikTok row whose cover loads wins.
                    if (poster == null && fallbackFrame == null)
                    {
                        foreach (MasterEntry sibling in rows.Where(r => r.Platform != "TikTok"))
                        {
                            poster = await Task.Run(() => MainWindow.CalendarPoster(sibling));
                            if (!sourceArea.IsLoaded)
                            {
                                return;
                            }
                            if (poster != null)
                            {
                                break;
                            }
                        }
                    }
                    // Empties the slot before the player is built, so the fallback frame that is
                    // passed to the player is no longer the slot's child.
                    posterSlot.Child = null;
                    FrameworkElement player = owner.CreateTikTokHoverPlayer(tiktok, poster, sourceArea, fallbackFrame);
                    if (close != null)
                    {
                        posterSlot.Child = player;
                    }
                    else
                    {
                        // The compact layout fills the slot by wrapping the player in a Viewbox
                        // that crops with UniformToFill.
                        var box = new Viewbox();
                        box.Stretch = Stretch.UniformToFill;
                        box.Child = player;
                        posterSlot.Child = box;
                    }
                    if (close != null)
                    {
                        posterSlot.Margin = new Thickness(0d, 0d, 10d, 7d);
                    }
                    if (close != null)
                    {
                        owner.OfferCalendarSource(sourceArea, rows, close);
                    }
                    return;
                }

                // Last resort: the first row, in order, whose cover loads is shown at 90 high and
                // at most 88 wide. If none loads, the slot keeps whatever it held.
                foreach (MasterEntry row in rows)
                {
                    BitmapSource cover = await Task.Run(() => MainWindow.CalendarPoster(row));
                    if (!sourceArea.IsLoaded)
                    {
                        return;
                    }
                    if (cover != null)
                    {
                        if (close != null)
                        {
                            posterSlot.Margin = new Thickness(0d, 0d, 10d, 7d);
                        }
                        var image = new Image();
                        image.Source = cover;
                        image.Height = 90d;
                        image.MaxWidth = 88d;
                        image.Stretch = Stretch.Uniform;
                        AutomationProperties.SetName(image, row.Platform + " post cover");
                        posterSlot.Child = image;
                        break;
                    }
                }
                // In the dialog layout the source actions are offered even when no cover was
                // found.
                if (close != null)
                {
                    owner.OfferCalendarSource(sourceArea, rows, close);
                }
            }

            /// <summary>
            /// Shows the resolved source video as a hover-to-play thumbnail, and in the dialog
            /// layout may add a review button.
            /// </summary>
            private void ShowSourcePreview(Video source, bool libraryMatch)
            {
                // Marks the preview as a removed copy only when the source left the library and
                // some row still points to it. Either that row is the local copy of this very
                // object, with group "source-sha256:" plus its hash, or a library match has a
                // retained Studio receipt.
                bool removedCopy = source.RemovedFromLibrary && rows.Any(r =>
                    (r.Local && r.WorkspaceId == source.WorkspaceId && object.ReferenceEquals(r.LocalVideo, source) && r.Group == "source-sha256:" + source.Hash)
                    || (libraryMatch && owner.RetainedStudioReceipt(r, source)));
                Border preview = owner.Thumbnail(source, 90d, true, false, true, removedCopy);
                preview.MaxWidth = 88d;
                preview.Name = "InlineCalendarPreview";
                preview.Focusable = true;
                // The tooltip is turned off because hovering starts playback, as the help text
                // says.
                ToolTipService.SetIsEnabled(preview, false);
                AutomationProperties.SetName(preview, "Preview " + source.Title);
                AutomationProperties.SetHelpText(preview, "Hover or focus to play. Move away to pause.");
                if (close != null)
                {
                    posterSlot.Margin = new Thickness(0d, 0d, 10d, 7d);
                }
                if (close != null)
                {
                    posterSlot.Child = preview;
                }
                else
                {
                    var box = new Viewbox();
                    box.Stretch = Stretch.UniformToFill;
                    box.Child = preview;
                    posterSlot.Child = box;
                }
                // The review button appears only in the dialog layout, and only for an exact
                // source when at least one row is unpublished. No row may come from an app job,
                // and some row's local video must share the source's id.
                if (close != null && !libraryMatch
                    && !rows.All(r => r.Status == "Published")
                    && !rows.Any(r => r.Provenance == "app-job")
                    && rows.Any(r => r.LocalVideo != null && r.LocalVideo.Id == source.Id))
                {
                    sourceArea.Children.Add(owner.BoardSmallButton("Review before posting", "Review posting for " + rows[0].CreatorName, () =>
                    {
                        close();
                        // Switches to the source's workspace when needed. It reviews only if the
                        // switch actually took effect, so a refused switch does nothing further.
                        if (owner.Wid != source.WorkspaceId)
                        {
                            owner.SwitchCreatorWorkspace(source.WorkspaceId);
                        }
                        if (owner.Wid == source.WorkspaceId)
                        {
                            owner.ReviewPostNow(source);
                        }
                    }));
                }
            }
        }

        private sealed partial class CalendarPlayer
        {
            /// <summary>
            /// Holds the parts of one calendar player tile and has no logic in this file: the tile
            /// grid and feedback text, delay and timeout timers, the WebView2 player and its
            /// Viewbox surface, stop, failed and start callbacks, the played row and an actions
            /// panel.
            /// </summary>
            public Grid tile;
            public TextBlock feedback;
            public DispatcherTimer delay;
            public DispatcherTimer timeout;
            public WebView2CompositionControl player;
            public Viewbox surface;
            public Action stop;
            public Action failed;
            public Action start;
            public MasterEntry row;
            public Panel actions;
        }
    }
}
