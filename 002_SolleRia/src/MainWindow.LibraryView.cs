using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        // Zero-based page of the library grid; filters and searches return it to the first page.
        int libraryPage;
        // The hover start of the post preview under the pointer; a frame clears it on leave only
        // while it still holds its own start.
        Action beginPreview;

        /// <summary>
        /// The library's search, view and platform filter for the active workspace, kept across
        /// renders and created on first use.
        /// </summary>
        LibraryViewState CurrentLibraryView
        {
            get
            {
                LibraryViewState view;
                if (!libraryViews.TryGetValue(Wid ?? "", out view)) libraryViews[Wid ?? ""] = view = new LibraryViewState();
                return view;
            }
        }

        /// <summary>Opens the library on the first page of one of its views, such as "Needs upload".</summary>
        void OpenLibraryView(string view)
        {
            CurrentLibraryView.View = view;
            libraryPage = 0;
            ShowPage("Video inbox");
        }

        /// <summary>
        /// Checks the watched folder for new videos. The timer passes false and runs the
        /// background check; true is a request from the user, which is told when another
        /// operation holds the window.
        /// </summary>
        Task ScanNewVideosAsync(bool requested)
        {
            if (!requested) return Scheduler(this, EventArgs.Empty);
            DoAutoTickAsync();
            return Task.CompletedTask;
        }

        void Lightbox(string title, string message) { Message(title, message); }

        void Message(string title, string message) { UiNotice.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Information); }

        /// <summary>
        /// Asks where to save a text export, offering the given file name, and writes it as UTF-8.
        /// Cancelling the dialog writes nothing.
        /// </summary>
        void SaveText(string fileName, string text)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, DefaultExt = Path.GetExtension(fileName), Filter = "Text files|*" + Path.GetExtension(fileName) + "|All files|*.*" };
            if (dialog.ShowDialog(this) != true) return;
            try { File.WriteAllText(dialog.FileName, text, new UTF8Encoding(false)); Notify("Saved " + Path.GetFileName(dialog.FileName) + "."); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { UiNotice.Show(this, ex.Message, "Export could not be saved", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Exports the workspace's local plans for one platform as a handoff for manual upload:
        /// each entry's time, source file, title and the caption prepared for that platform.
        /// </summary>
        void Export(string platform)
        {
            string workspace = Wid;
            var posts = state.Posts.Where(p => p.WorkspaceId == workspace && p.Platform == platform && p.Status != "Cancelled" && p.Status != "Deleted" && p.Status != "Published").OrderBy(p => p.LocalTime, StringComparer.Ordinal).ToList();
            if (posts.Count == 0) { Notify("No local " + platform + " plans to export."); return; }
            var lines = new List<string> { "Manual upload handoff · " + platform + " · " + CalendarWorkspaceName(state.Workspaces.Single(w => w.Id == workspace)), "" };
            foreach (var post in posts)
            {
                var video = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspace && v.Id == post.VideoId);
                lines.Add(post.LocalTime + " (" + post.TimeZoneId + ") · " + post.Status);
                if (video == null) { lines.Add("Video missing from the library."); lines.Add(""); continue; }
                lines.Add("File: " + video.Path);
                lines.Add("Title: " + DisplayTitle(video));
                lines.Add(Video.PlatformCaption(Video.PostingCaption(video.Caption, video.Hashtags), platform));
                lines.Add("");
            }
            SaveText(platform.ToLowerInvariant() + "-handoff.txt", string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Lets the user pick one video of the active workspace's library and hands it to
        /// chosen. Closing the list chooses nothing.
        /// </summary>
        void ChooseCommandVideo(string title, Action<Video> chosen)
        {
            var videos = Videos.Where(v => !v.RemovedFromLibrary).OrderByDescending(v => v.ModifiedUtc).ToList();
            if (videos.Count == 0) { Notify("Import a video first."); return; }
            var list = new ListBox { Height = 320, ItemsSource = videos.Select(v => DisplayTitle(v) + (v.NeedsReview ? " · needs review" : "")).ToList(), SelectedIndex = 0 };
            var dialog = new Window { Title = title, Owner = this, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            Video picked = null;
            Action choose = delegate { if (list.SelectedIndex < 0) return; picked = videos[list.SelectedIndex]; dialog.Close(); };
            list.MouseDoubleClick += delegate { choose(); };
            var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(Button("Choose", choose, true, true));
            buttons.Children.Add(Button("Cancel", dialog.Close, false, true));
            dialog.Content = new StackPanel { Margin = new Thickness(18), Children = { list, buttons } };
            dialog.ShowDialog();
            if (picked != null) chosen(picked);
        }
    }
}
