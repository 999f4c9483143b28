using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    /// <summary>
    /// One running upload shown in the upload panel. The panel gives it a bar and a status line
    /// when it draws; Paint puts the current stage and bytes on them.
    /// </summary>
    internal sealed class UploadActivity
    {
        public string Workspace { get; set; }
        public string Account { get; set; }
        public string Hash { get; set; }
        public string Creator { get; set; }
        public string Title { get; set; }
        public string Photo { get; set; }
        public ImageSource Thumbnail { get; set; }
        public string Stage { get; set; }
        public long Total { get; set; }
        public long Uploaded { get; set; }
        // Set once the platform holds every byte; the upload can then no longer be cancelled.
        public bool Delivered { get; set; }
        public readonly CancellationTokenSource Stop = new CancellationTokenSource();
        public ProgressBar Bar { get; set; }
        public TextBlock Status { get; set; }

        public void Paint()
        {
            // With no known size the bar runs as indeterminate.
            double percent = Total > 0 ? Math.Min(100, Uploaded * 100.0 / Total) : 0;
            if (Bar != null) { Bar.IsIndeterminate = Total <= 0 && !Delivered; Bar.Value = Delivered ? 100 : percent; }
            if (Status != null) Status.Text = (Stage ?? "") + (Total > 0 && !Delivered ? " · " + percent.ToString("0") + "%" : "");
        }
    }
}
