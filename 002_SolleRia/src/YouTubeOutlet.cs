using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    /// <summary>
    /// How far a workspace's YouTube channel could be read before a batch run: Missing means no
    /// channel is connected, Ready a complete read whose videos all have confirmed local sources.
    /// </summary>
    public enum YouTubeSyncState { Missing, ReconnectRequired, Failed, Incomplete, Unlinked, Ready }

    /// <summary>
    /// One channel video of an outlet read and the upload fact the batch preflight reads for it.
    /// </summary>
    public sealed class YouTubeOutletVideo
    {
        public RemoteVideo Remote { get; set; }
        public UploadExistingFact Upload { get; set; }
    }

    /// <summary>
    /// The result of reading the workspace's YouTube channel before a batch; Videos is empty
    /// unless the channel was read.
    /// </summary>
    public sealed class YouTubeOutletSync
    {
        public YouTubeOutletSync() { Videos = new List<YouTubeOutletVideo>(); }
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public YouTubeSyncState State { get; set; }
        public string Message { get; set; }
        public List<YouTubeOutletVideo> Videos { get; set; }
        public bool Ready { get { return State == YouTubeSyncState.Ready; } }
    }

    /// <summary>
    /// The review shown when a channel read before a run is not ready: the user keeps YouTube
    /// with the facts as read (true), leaves YouTube out (false) or stops (null).
    /// </summary>
    internal static class TroubleshootingPage
    {
        public const string Batch = "batch";

        /// <summary>
        /// Where the facts a user accepted for the running batch are kept; the batch deletes the
        /// file when it ends.
        /// </summary>
        public static string BatchFactsPath() { return Path.Combine(Store.DataDirectory, "troubleshooting", Batch + "-upload-facts.json"); }

        public static Task<bool?> UploadExistingAsync(string context, YouTubeOutletSync sync)
        {
            if (sync == null) throw new ArgumentNullException("sync");
            bool? decision = null;
            var owner = Application.Current == null ? null : Application.Current.MainWindow;
            var w = new Window { Title = "YouTube channel needs review", Width = 560, SizeToContent = SizeToContent.Height, WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            if (owner != null && owner.IsLoaded) w.Owner = owner;
            var p = new StackPanel { Margin = new Thickness(20) };
            p.Children.Add(new TextBlock { Text = Summary(sync), TextWrapping = TextWrapping.Wrap, FontSize = 14 });
            var unlinked = sync.Videos.Where(v => v.Upload != null && !v.Upload.AssociationConfirmed).ToList();
            if (unlinked.Count > 0)
            {
                var list = new ListBox { MaxHeight = 220, Margin = new Thickness(0, 12, 0, 0) };
                foreach (var v in unlinked) list.Items.Add((v.Remote == null || string.IsNullOrWhiteSpace(v.Remote.Title) ? v.Upload.RemoteId : v.Remote.Title) + " · " + v.Upload.Status);
                p.Children.Add(list);
            }
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            Action<string, bool?> add = (label, value) =>
            {
                var b = new Button { Content = label, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6, 0, 0, 0) };
                b.Click += delegate { decision = value; w.Close(); };
                actions.Children.Add(b);
            };
            // Continuing is offered only when the channel was read, so the facts exist.
            if (sync.State == YouTubeSyncState.Incomplete || sync.State == YouTubeSyncState.Unlinked) add("Continue with YouTube", true);
            add("Leave YouTube out", false);
            add("Stop", null);
            p.Children.Add(actions);
            w.Content = p;
            w.ShowDialog();
            // The accepted facts are kept for the run, so the review can be traced if it fails.
            if (decision == true && context == Batch)
            {
                var path = BatchFactsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(sync.Videos.Select(v => v.Upload).ToList()));
            }
            return Task.FromResult(decision);
        }

        static string Summary(YouTubeOutletSync sync)
        {
            switch (sync.State)
            {
                case YouTubeSyncState.ReconnectRequired: return "Google ended this channel’s access. Reconnect YouTube, or leave YouTube out of this run.";
                case YouTubeSyncState.Failed: return "The channel could not be read" + (string.IsNullOrWhiteSpace(sync.Message) ? "." : ": " + sync.Message) + " Leave YouTube out of this run or stop.";
                case YouTubeSyncState.Incomplete: return "YouTube returned only part of the channel. Existing uploads beyond the read are not known, so duplicates cannot be ruled out.";
                case YouTubeSyncState.Unlinked: return "These channel videos have no confirmed local source, so MM cannot tell whether a selected video is already on YouTube.";
                default: return "The channel was read.";
            }
        }
    }
}
