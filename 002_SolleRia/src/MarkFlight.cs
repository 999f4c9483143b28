using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolleRia
{
    /// <summary>
    /// The startup mark's flight from the splash to the sidebar: an adorner that draws the mark's
    /// image at a rectangle moved from the start to the target as Progress goes from 0 to 1.
    /// </summary>
    internal sealed class MarkFlight : Adorner
    {
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(MarkFlight),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        readonly ImageSource image;
        readonly Rect start, target;

        public MarkFlight(UIElement adorned, ImageSource image, Rect start, Rect target) : base(adorned)
        {
            this.image = image; this.start = start; this.target = target;
        }

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (image == null) return;
            double t = Progress;
            var at = new Rect(start.X + (target.X - start.X) * t, start.Y + (target.Y - start.Y) * t,
                start.Width + (target.Width - start.Width) * t, start.Height + (target.Height - start.Height) * t);
            drawingContext.DrawImage(image, at);
        }
    }
}
