using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace SolleRia {
    /// <summary>
    /// The app's own mark and taskbar identity, drawn in code so no image file is needed.
    /// </summary>
    internal static class NativeBrand {
        const string AppUserModelId = "SolleRia.MM";
        static ImageSource symbol, mark;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        /// <summary>
        /// Runs once before the Application exists: the taskbar groups every window of the process
        /// under one identity. A failure leaves the default identity.
        /// </summary>
        internal static void Initialize() {
            try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); } catch (Exception) { }
            Symbol(); Mark();
        }

        /// <summary>
        /// Gives a window the app's icon.
        /// </summary>
        internal static void Apply(Window window) {
            if (window != null) window.Icon = Mark();
        }

        /// <summary>
        /// The crescent and star on a transparent ground, frozen so every window can share it.
        /// </summary>
        internal static ImageSource Symbol() {
            if (symbol != null) return symbol;
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Theme.Frozen("#CBF755"), null, Geometry.Parse("M 34,4 A 26,26 0 1 0 58,40 A 20,20 0 1 1 34,4 Z")));
            group.Children.Add(new GeometryDrawing(Theme.Frozen("#EDF2F8"), null, Geometry.Parse("M 46,10 L 48,16 L 54,18 L 48,20 L 46,26 L 44,20 L 38,18 L 44,16 Z")));
            var image = new DrawingImage(group);
            image.Freeze();
            return symbol = image;
        }

        /// <summary>
        /// The symbol on the sidebar's navy disc, for icons and avatars.
        /// </summary>
        internal static ImageSource Mark() {
            if (mark != null) return mark;
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Theme.Frozen("#101F35"), null, new EllipseGeometry(new Point(32, 32), 32, 32)));
            group.Children.Add(new ImageDrawing(Symbol(), new Rect(10, 10, 44, 44)));
            var image = new DrawingImage(group);
            image.Freeze();
            return mark = image;
        }
    }

    /// <summary>
    /// Thin themed scrollbars for every ScrollViewer, and wheel scrolling that passes from a nested
    /// list to its page once the list reaches its end.
    /// </summary>
    internal static class ScrollbarResources {
        /// <summary>
        /// An implicit ScrollBar style: a 10-unit track with a rounded thumb in the Mmm.* colours,
        /// so it follows appearance changes.
        /// </summary>
        internal static ResourceDictionary Create() {
            return (ResourceDictionary)XamlReader.Parse("<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">"
                + "<Style x:Key=\"Mmm.ScrollThumb\" TargetType=\"Thumb\"><Setter Property=\"OverridesDefaultStyle\" Value=\"True\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"Thumb\"><Border x:Name=\"thumb\" CornerRadius=\"4\" Margin=\"2\" Background=\"{DynamicResource Mmm.Border}\"/><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"thumb\" Property=\"Background\" Value=\"{DynamicResource Mmm.Muted}\"/></Trigger><Trigger Property=\"IsDragging\" Value=\"True\"><Setter TargetName=\"thumb\" Property=\"Background\" Value=\"{DynamicResource Mmm.Muted}\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>"
                + "<Style TargetType=\"ScrollBar\"><Setter Property=\"OverridesDefaultStyle\" Value=\"True\"/><Setter Property=\"Background\" Value=\"Transparent\"/>"
                + "<Setter Property=\"Width\" Value=\"10\"/><Setter Property=\"MinWidth\" Value=\"10\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ScrollBar\"><Border Background=\"{TemplateBinding Background}\"><Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\"><Track.Thumb><Thumb Style=\"{StaticResource Mmm.ScrollThumb}\"/></Track.Thumb></Track></Border></ControlTemplate></Setter.Value></Setter>"
                + "<Style.Triggers><Trigger Property=\"Orientation\" Value=\"Horizontal\"><Setter Property=\"Width\" Value=\"Auto\"/><Setter Property=\"MinWidth\" Value=\"0\"/><Setter Property=\"Height\" Value=\"10\"/><Setter Property=\"MinHeight\" Value=\"10\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ScrollBar\"><Border Background=\"{TemplateBinding Background}\"><Track x:Name=\"PART_Track\" IsDirectionReversed=\"False\"><Track.Thumb><Thumb Style=\"{StaticResource Mmm.ScrollThumb}\"/></Track.Thumb></Track></Border></ControlTemplate></Setter.Value></Setter></Trigger></Style.Triggers></Style>"
                + "</ResourceDictionary>");
        }

        /// <summary>
        /// Process-wide; called once. A wheel turn that a nested ScrollViewer can't use any more
        /// scrolls the next ScrollViewer out instead of being swallowed.
        /// </summary>
        internal static void Register() {
            EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(PassWheel));
        }

        static void PassWheel(object sender, MouseWheelEventArgs e) {
            var viewer = (ScrollViewer)sender;
            // Only the viewer nearest to the pointer decides; the preview also reaches its outer
            // viewers first.
            if (e.Handled || !ReferenceEquals(Outer(e.OriginalSource as DependencyObject), viewer)) return;
            bool atEnd = e.Delta > 0 ? viewer.VerticalOffset <= 0 : viewer.VerticalOffset >= viewer.ScrollableHeight;
            if (!atEnd) return;
            var outer = Outer(VisualTreeHelper.GetParent(viewer));
            if (outer == null) return;
            e.Handled = true;
            outer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = viewer });
        }

        static ScrollViewer Outer(DependencyObject element) {
            while (element != null && !(element is ScrollViewer))
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            return element as ScrollViewer;
        }
    }

    /// <summary>
    /// Named brushes of the editor surfaces that are not theme tokens.
    /// </summary>
    internal static class Theme {
        static readonly Brush editorCanvas = Frozen("#111925");
        /// <summary>
        /// The dark stage behind video frames and thumbnails, the same in both modes.
        /// </summary>
        internal static Brush EditorCanvas { get { return editorCanvas; } }
        /// <summary>
        /// A border that stays visible on the canvas and on the surface.
        /// </summary>
        internal static Brush BorderStrong { get { return AppearancePreferences.Brush("Muted"); } }

        /// <summary>
        /// A fixed colour as a frozen brush, so every window and thread can share it.
        /// </summary>
        internal static Brush Frozen(string hex) {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
