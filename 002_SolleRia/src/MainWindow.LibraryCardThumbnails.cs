using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>The narrowest library column; the library fits up to four across.</summary>
        const double LibraryMinimumColumn = 240;

        /// <summary>The videos of the library cards on screen, in card order (each card's Tag is its video id).</summary>
        List<Video> VisibleLibraryVideos(WrapPanel library)
        {
            var byId = Videos.ToDictionary(v => v.Id);
            var shown = new List<Video>();
            foreach (Border card in library.Children.OfType<Border>())
            {
                Video video;
                if (card.Tag is string id && byId.TryGetValue(id, out video)) shown.Add(video);
            }
            return shown;
        }

        private sealed partial class LibraryScreenClosures
        {
            /// <summary>
            /// Reads the upload records of the library's videos for the selected platforms and
            /// shows their badges. A read that is no longer this screen's latest is dropped.
            /// </summary>
            public void LoadCoverage()
            {
                int request = readRequest;
                List<string> platforms = libraryView.Platform == "All platforms" || string.IsNullOrEmpty(libraryView.Platform)
                    ? (owner.state.Settings.Platforms ?? new List<string>()).ToList() : new List<string> { libraryView.Platform };
                owner.LoadInboxCoverage(owner.VisualStateSnapshot(), workspace, request, platforms, (result, error) =>
                {
                    if (request != readRequest) return;
                    coverage = result;
                    badgeIndex = result.ToDictionary(c => c.VideoId);
                    showPreviousBadges = false;
                    // Only a good read for the same badge owner is kept for the next build.
                    if (error == null && badgeOwner == owner.libraryBadgeOwner) owner.libraryBadgeDisplays[LibraryBadgeScope(platforms)] = badgeIndex;
                    if (error == null) statusNote.Visibility = Visibility.Collapsed;
                    else { statusNote.Text = error; statusNote.Visibility = Visibility.Visible; }
                    fill();
                });
            }
        }

        /// <summary>
        /// Saves the first frame of a library video as its thumbnail, in the preview cache the
        /// library tiles read. Null when no video has the id; a source that is missing, lies in an
        /// ignored folder or gives no frame is returned without a thumbnail.
        /// </summary>
        async Task<Video> SaveSourceThumbnailForVideo(string id)
        {
            Video video = state.Videos.FirstOrDefault(v => v.Id == id);
            if (video == null) return null;
            video.ThumbnailGenerated = false; video.ThumbnailPath = null;
            if (string.IsNullOrWhiteSpace(video.Path) || !File.Exists(video.Path)) return video;
            string source = Path.GetFullPath(video.Path);
            if (state.Settings.IgnoredSourceFolders.Any(folder => !string.IsNullOrWhiteSpace(folder)
                && source.StartsWith(Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return video;
            BitmapSource frame = await ExtractFrame(video.Path, null);
            if (frame == null) return video;
            // The same key as ApplyFrame, so a library tile shows this frame without decoding again.
            FileInfo file = new FileInfo(video.Path);
            string path = PreviewCachePath(video.WorkspaceId + "|" + (video.Hash ?? video.Path) + "|" + file.LastWriteTimeUtc.Ticks + "|" + file.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (FileStream stream = File.Create(path)) encoder.Save(stream);
            video.ThumbnailPath = path; video.ThumbnailGenerated = true;
            return video;
        }

        /// <summary>The file a linked library source plays from.</summary>
        static string MediaPath(Video video)
        {
            return video.Path;
        }

        /// <summary>
        /// The version of the active workspace's library: any import, removal or changed source
        /// gives a new key, so a preview made for an older file is not reused.
        /// </summary>
        string LibraryVersionKey
        {
            get { return string.Join(";", Videos.OrderBy(v => v.Id, StringComparer.Ordinal).Select(LibrarySourceKey)); }
        }

        /// <summary>
        /// A Facebook native copy can get a later release when the action names its exact Page,
        /// numeric video id and old time.
        /// </summary>
        bool FacebookLegacyReviewable(UnifiedCorrectionAction action)
        {
            return action != null && action.Platform == "Facebook" && !string.IsNullOrWhiteSpace(action.AccountId)
                && Regex.IsMatch(action.RemoteId ?? "", "^[0-9]{1,40}$") && action.OldUtc.HasValue;
        }
    }
}
