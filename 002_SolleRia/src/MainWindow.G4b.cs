using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// A studio read still running for a workspace, and the page that was shown when the
        /// timer found it.
        /// </summary>
        sealed class StudioReadTarget
        {
            public string Workspace;
            public string View;
        }

        /// <summary>
        /// Waits, at most 25 seconds so ticks do not pile up, while the workspace's studio reads
        /// run; each read saves and renders its own result when it ends.
        /// </summary>
        async Task PollStudioReadAsync(string workspace, string view)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(25);
            while (IsLoaded && page == view && activeStudioReads.Any(k => k.StartsWith(workspace + "|", StringComparison.Ordinal)) && DateTime.UtcNow < until)
                await Task.Delay(500);
        }

        /// <summary>
        /// Looks up the links of posts the platforms accepted but the app has not linked yet, for
        /// every workspace; linkChecks keeps it to one pass per workspace every 30 seconds.
        /// </summary>
        Task CheckConfiguredLinksOnceAsync()
        {
            foreach (var w in state.Workspaces.ToArray()) RecoverSubmittedPublishingPostsAsync(w.Id);
            return Task.CompletedTask;
        }

        /// <summary>The week, from Sunday, that holds today.</summary>
        DateTime CurrentLibraryWeek()
        {
            return PlannerSunday(LocalNow());
        }

        /// <summary>A copy of the library's search, filters and page before a render.</summary>
        LibraryViewState RememberLibraryView()
        {
            LibraryViewState view = CurrentLibraryView;
            return new LibraryViewState { Query = view.Query, Platform = view.Platform, View = view.View, Page = libraryPage };
        }

        /// <summary>
        /// Puts back the library's search, filters and page kept before a render, rendering
        /// again only when the render changed them.
        /// </summary>
        void RestoreLibraryView(LibraryViewState keep)
        {
            LibraryViewState view = CurrentLibraryView;
            if (view.Query == keep.Query && view.Platform == keep.Platform && view.View == keep.View && libraryPage == keep.Page) return;
            view.Query = keep.Query; view.Platform = keep.Platform; view.View = keep.View; libraryPage = keep.Page;
            Render();
        }

        /// <summary>
        /// The Command Center's batch cards: "upload" opens the YouTube batch, "share" matches one
        /// reviewed video to its future YouTube release and prepares its Facebook and Instagram
        /// copies for review.
        /// </summary>
        void ImportBatch(string mode)
        {
            if (mode == ShareBatchRunner.Upload) { OpenVideoBatch(new[] { "YouTube" }); return; }
            if (mode != ShareBatchRunner.Share) return;
            string workspace = Wid;
            string channel = BoundYouTubeChannel(workspace);
            if (string.IsNullOrWhiteSpace(channel)) { Notify("Connect the YouTube channel for this workspace first."); return; }
            ChooseCommandVideo(ShareBatchRunner.ShareVerb, async video =>
            {
                if (Wid != workspace) return;
                try { await PrepareSharedBatchAsync(new List<Video> { video }, channel, CopyPublishingSettings(state.SettingsFor(workspace)), new List<string> { "Facebook", "Instagram" }); }
                catch (Exception ex) { Notify(ex.Message); }
            });
        }

        /// <summary>
        /// The board's disclosure: a small arrow and the header on one line, the content shown
        /// below it while expanded.
        /// </summary>
        static ControlTemplate BoardDisclosureTemplateFactory()
        {
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Expander\">"
                + "<DockPanel><ToggleButton DockPanel.Dock=\"Top\" Focusable=\"True\" Cursor=\"Hand\" Foreground=\"{TemplateBinding Foreground}\" Content=\"{TemplateBinding Header}\" IsChecked=\"{Binding IsExpanded,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}\">"
                + "<ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border Background=\"Transparent\" Padding=\"0,2,0,2\"><StackPanel Orientation=\"Horizontal\">"
                + "<Path x:Name=\"arrow\" Data=\"M 0 0 L 4 4 L 0 8\" Stroke=\"{TemplateBinding Foreground}\" StrokeThickness=\"1.5\" VerticalAlignment=\"Center\" Margin=\"2,0,6,0\"/>"
                + "<ContentPresenter VerticalAlignment=\"Center\"/></StackPanel></Border>"
                + "<ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"arrow\" Property=\"Data\" Value=\"M 0 0 L 4 4 L 8 0\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton>"
                + "<ContentPresenter x:Name=\"body\" Visibility=\"Collapsed\" Margin=\"0,4,0,0\"/></DockPanel>"
                + "<ControlTemplate.Triggers><Trigger Property=\"IsExpanded\" Value=\"True\"><Setter TargetName=\"body\" Property=\"Visibility\" Value=\"Visible\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }
    }

    /// <summary>The two batch cards of the Command Center, by mode, with their labels.</summary>
    static class ShareBatchRunner
    {
        internal const string Upload = "upload";
        internal const string Share = "share";
        internal const string UploadVerb = "Upload to YouTube";
        internal const string UploadGlossary = "Upload the chosen videos to YouTube as one batch.";
        internal const string ShareVerb = "Share a YouTube release";
        internal const string ShareGlossary = "Copy a scheduled YouTube release to Facebook and Instagram.";
    }
}
