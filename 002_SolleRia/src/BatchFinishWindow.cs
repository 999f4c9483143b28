using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    /// <summary>What a batch run ended with, shown when it finishes.</summary>
    public sealed class BatchOutcome
    {
        public string Summary { get; set; }
    }

    /// <summary>
    /// The closing summary of a batch. An empty outcome says no video was scheduled.
    /// </summary>
    public sealed class BatchFinishWindow : Window
    {
        public BatchFinishWindow(BatchOutcome outcome)
        {
            Title = "Batch finished"; Width = 420; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            var body = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            body.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(outcome?.Summary) ? "No videos were scheduled." : outcome.Summary, TextWrapping = TextWrapping.Wrap });
            var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(14, 4, 14, 4) };
            close.Click += (sender, args) => Close();
            body.Children.Add(close);
            Content = body;
        }
    }
}
