using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QRCoder;
using System.Windows.Automation;
namespace SolleRia {
    public partial class MainWindow : Window {
        /// <summary>Runs the post-work step for the given target platforms.</summary>
        private async void RunAllScheduleCandidates(string[] targets) {
            // Exceptions raised here reach the UI synchronization context, because async void
            // cannot be awaited.
            await RunCommandReleases(null, null, targets, false, null);
        }

        /// <summary>Runs the post-work step for one video of the active workspace at its scheduled time on the given platforms.</summary>
        private async Task RunScheduleCandidate(Video video, DateTime targetLocal, IEnumerable<string> platforms) {
            // A null video or one from another workspace is ignored without error.
            if (video == null || video.WorkspaceId != Wid) return;
            // The time zone comes from the active workspace's settings, which holds only because
            // of the workspace check above.
            DateTime visual = VisualTargetUtc(targetLocal, state.SettingsFor(Wid).TimeZoneId);
            // A null platforms throws ArgumentNullException from ToArray.
            await RunCommandReleases(video, visual, platforms.ToArray(), false);
        }
    }
}
