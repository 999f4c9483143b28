/*
 * Builds pieces of the calendar view: it loads thumbnails and creator photos after awaiting them,
 * picks the calendar source, opens the calendar's context menu, matches posts and sources to slots
 * and rows, and maps a platform item back to a local video. Selection state lives in
 * calendarRemote and calendarPlatform and is also saved per workspace in calendarViewChoices and
 * calendarPlatformChoices, keyed by Wid, before Render redraws. Source resolution copies the
 * workspace's videos on the calling thread and then does lookups on a worker thread. Hover
 * previews track their player in closure variables that the frame's leave and unload handlers
 * share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async void ShowThumbnail(Border thumb, string workspace, RemoteVideo video)
        {
            // Wraps the remote video in a minimal scheduled post so the same YouTubeThumbnail
            // loader can be used.
            RemoteScheduledPost post = new RemoteScheduledPost();
            post.WorkspaceId = workspace;
            post.RemoteId = video.Id;
            post.ThumbnailUrl = video.ThumbnailUrl;
            BitmapSource image = await YouTubeThumbnail(workspace, post);
            // The image may arrive after the border has unloaded or after the user has switched
            // workspace; in either case the result is dropped.
            if (thumb.IsLoaded && workspace == Wid && image != null)
            {
                thumb.Child = new System.Windows.Controls.Image
                {
                    Source = image,
                    Stretch = Stretch.Uniform
                };
                // Width is capped at 32 and height follows the aspect ratio. A 1280x720 image
                // gives ratio 1.78, so width is min(32, 74.7) = 32 and height is 18. A 720x1280
                // image gives ratio 0.5625, so width is 23.6 and height is 42.
                double ratio = (double)image.PixelWidth / image.PixelHeight;
                thumb.Width = Math.Min(32, 42 * ratio);
                thumb.Height = thumb.Width / ratio;
            }
        }

        private void SelectCalendarSource(ComboBox source, string[] sourceOptions)
        {
            // Choosing any source always switches to the platform schedule view. Index 0 means
            // "All" whatever the first option's text is.
            calendarRemote = true;
            calendarPlatform = source.SelectedIndex == 0 ? "All" : sourceOptions[source.SelectedIndex];
            // Both choices are stored under the current workspace so they can be restored for it.
            calendarViewChoices[Wid] = calendarRemote;
            calendarPlatformChoices[Wid] = calendarPlatform;
            Render();
        }

        private void ShowCalendarMenu(Button more)
        {
            ContextMenu menu = new ContextMenu { Background = AppearancePreferences.Brush("Surface") };
            MenuItem sync = new MenuItem { Header = "Sync status" };
            // The filter runs when the item is clicked, so it uses calendarPlatform as it is at
            // that moment.
            sync.Click += (s, args) => ShowScheduleSyncStatus(ImportedSchedules().Where(p => calendarPlatform == "All" || p.Platform == calendarPlatform).ToList());
            menu.Items.Add(sync);
            MenuItem view = new MenuItem { Header = calendarRemote ? "View local prepared plans" : "View platform schedules" };
            view.Click += (s, args) =>
            {
                calendarRemote = !calendarRemote;
                calendarViewChoices[Wid] = calendarRemote;
                Render();
            };
            menu.Items.Add(view);
            Func<ImportedSchedule, bool> platform = p => calendarPlatform == "All" || p.Platform == calendarPlatform;
            // An item counts as unplaced only if it has no UTC time and no EarlierReason. The
            // count is fixed when the menu opens.
            List<ImportedSchedule> unplaced = CalendarImportedSchedules().Where(p => !p.Utc.HasValue && p.EarlierReason == null && platform(p)).ToList();
            if (unplaced.Count > 0)
            {
                MenuItem attention = new MenuItem { Header = unplaced.Count + " items need an exact time" };
                attention.Click += (s, args) => ShowUndatedSchedules(unplaced);
                menu.Items.Add(attention);
            }
            // At most one sync entry is added, and only in the platform view. YouTube needs a
            // connected identity; Facebook and Instagram need a Meta identity.
            if (calendarRemote && calendarPlatform == "YouTube" && ConnectedIdentity() != null)
            {
                MenuItem refresh = new MenuItem { Header = "Sync YouTube" };
                refresh.Click += (s, args) => SyncYouTube();
                menu.Items.Add(refresh);
            }
            else if (calendarRemote && (calendarPlatform == "Facebook" || calendarPlatform == "Instagram") && MetaIdentity() != null)
            {
                MenuItem refresh = new MenuItem { Header = "Sync supported Meta endpoints" };
                refresh.Click += (s, args) => SyncMeta();
                menu.Items.Add(refresh);
            }
            MenuItem audit = new MenuItem { Header = "Audit local plans" };
            audit.Click += (s, args) => Audit();
            menu.Items.Add(audit);
            // The menu is attached and opened in code, so it appears below the button right away.
            more.ContextMenu = menu;
            menu.PlacementTarget = more;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private bool InSlot(ScheduledPost p, string key)
        {
            // Comparison is by local time formatted to the minute, so a post at 09:30:45 matches
            // the 09:30 slot key.
            return DisplayLocal(p).ToString("yyyy-MM-dd HH:mm") == key;
        }

        private void OpenSlot(DateTime day, string slot)
        {
            // With no videos there is nothing to schedule, so the import flow runs instead of the
            // dialog.
            if (!Videos.Any())
            {
                Import();
                return;
            }
            ScheduleDialog(null, day, slot);
        }

        private static bool IsSlotSource(Video v, string workspace)
        {
            // Only titled videos in the given workspace that are not flagged for review can fill a
            // slot.
            return v.WorkspaceId == workspace && !v.NeedsReview && !string.IsNullOrWhiteSpace(v.Title);
        }

        private static List<Video> RowSources(MasterEntry row, List<Video> sources)
        {
            return sources.Where(v =>
            {
                // When the row is linked to a local video, only its id counts and titles are
                // ignored.
                if (row.LocalVideo != null)
                {
                    return row.LocalVideo.Id == v.Id;
                }
                string title = v.Title.Trim();
                string rowTitle = (row.Title ?? "").Trim();
                // && binds before ||, so a source matches if the row title starts with the video
                // title, or if the row is Published and its normalized title and the caption
                // opening match.
                return OverviewBadgeReport.StartsWithTitle(rowTitle, title) || row.Status == "Published" && OverviewBadgeReport.MatchesPublishedCopy(OverviewBadgeReport.Normalize(rowTitle), "", OverviewBadgeReport.Normalize(title), OverviewBadgeReport.CaptionOpening(v.Caption));
            }).ToList();
        }

        private static bool InOtherRow(MasterEntry x, List<MasterEntry> rows, string key)
        {
            // True for an entry that is not already among the rows but shares their group key.
            return !rows.Contains(x) && x.Group == key;
        }

        private static bool MatchesPlatformFilter(string filter, string p)
        {
            return filter == "All" || p == filter;
        }

        private async void LoadCreatorPhoto(Border avatar, string workspace, Uri uri)
        {
            BitmapSource photo = await CreatorPhotoCache.Shared.Get(workspace, uri);
            if (photo != null)
            {
                avatar.Child = new System.Windows.Controls.Image
                {
                    Source = photo,
                    Stretch = Stretch.UniformToFill
                };
            }
        }

        private static IEnumerable<DependencyObject> LogicalItems(DependencyObject root)
        {
            // Pre-order depth-first walk that yields the root first. Logical children that are not
            // DependencyObjects are skipped.
            yield return root;
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                foreach (DependencyObject descendant in LogicalItems(child))
                {
                    yield return descendant;
                }
            }
        }

        private async Task<Video> ResolveNativeSource(string workspace, string platform, string account, string remote, string observation)
        {
            // The video list is copied into new Video objects before Task.Run, so the worker does
            // not read state.Videos. In demo mode no lookup happens and the result is null.
            List<Video> videos = demo ? null : state.Videos.Where(v => v.WorkspaceId == workspace).Select(v => new Video
            {
                Id = v.Id,
                WorkspaceId = v.WorkspaceId,
                Path = v.Path,
                Name = v.Name,
                Title = v.Title,
                Hash = v.Hash,
                Length = v.Length,
                ModifiedUtc = v.ModifiedUtc,
                NeedsReview = v.NeedsReview
            }).ToList();
            return demo ? null : await Task.Run(delegate
            {
                string group;
                // A failed lookup gives null instead of passing the exception on.
                try { group = NativeMediaGroups.Lookup(workspace, platform, account, remote, observation); }
                catch { return null; }
                if (group == null)
                {
                    try
                    {
                        // If the lookup finds no group, the inbox coverage cache may supply a
                        // source hash; errors there are ignored.
                        string cachedHash = new InboxCoverageCacheReader(Store.DataDirectory).FindNativeSourceHash(workspace, platform, account, remote, observation);
                        if (cachedHash != null) group = "source-sha256:" + cachedHash;
                    }
                    catch { }
                }
                // Only "source-sha256:" followed by exactly 64 lowercase hex digits is accepted.
                // That prefix is 14 characters, which is why Substring(14) leaves just the hash.
                if (group == null || !Regex.IsMatch(group, "^source-sha256:[a-f0-9]{64}$")) return null;
                string hash = group.Substring(14);
                return videos.FirstOrDefault(v => CurrentSourceMatches(v, hash));
            });
        }

        private void AttachHoverPreview(Border poster, Grid host, Border frame, string viewWorkspace, string workspace, string platform, string account, string remote, string observation)
        {
            // These locals are shared by every handler created for this frame, one set per call.
            PreviewState loaded = null;
            Video linked = null;
            bool hovered = false;
            int request = 0;
            Func<Task<Video>> resolve = () => ResolveNativeSource(workspace, platform, account, remote, observation);
            // Tears down any loaded player and puts the play icon back on the poster.
            Action stop = delegate
            {
                linked = null;
                if (loaded != null)
                {
                    if (activePreview == loaded) CloseActivePreview();
                    host.Children.Remove(loaded.Media);
                    loaded.Media.Close();
                    loaded = null;
                }
                poster.Visibility = Visibility.Visible;
                poster.Child = UiIcons.Create("play", 14, Hex("#AFBACB"));
            };
            frame.MouseLeave += delegate
            {
                hovered = false;
                request++;
                // Leaving only pauses, so the loaded player stays ready for the next hover.
                if (loaded != null) PausePreview(loaded);
            };
            frame.Unloaded += delegate
            {
                hovered = false;
                request++;
                // On unload an active preview is closed through CloseActivePreview. Any other
                // player is closed and its source cleared, but loaded stays set.
                if (loaded != null)
                {
                    if (activePreview == loaded) CloseActivePreview();
                    else
                    {
                        loaded.Media.Close();
                        loaded.Media.Source = null;
                    }
                }
            };
        }
    }
}
