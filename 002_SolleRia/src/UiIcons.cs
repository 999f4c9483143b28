/*
 * Builds small vector icons and styled buttons for the WPF interface. Create looks up a path
 * string by key, draws it on an 18-by-18 canvas and wraps the canvas in a Viewbox that scales it
 * to the requested size. FocusAction builds a 34-unit square icon button with its own control
 * template and with hover, pressed and disabled triggers. DialogAction and SetFocusPin start from
 * such a button and restyle it. Two sealed focus styles are built once into static fields, and
 * every control given one of them shares it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolleRia
{
    public static class UiIcons
    {
        /// <summary>
        /// Path strings in the WPF geometry mini-language, drawn in the roughly 0 to 18 coordinate
        /// space of the canvas in Create. Lookups ignore case, although Create lowercases keys
        /// before looking them up anyway.
        /// </summary>
        static readonly Dictionary<string, string> Paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "home", "M2,8 L9,2 L16,8 M4,7 L4,16 L7,16 L7,11 L11,11 L11,16 L14,16 L14,7" },
            { "library", "M3,3 L13,3 Q15,3 15,5 L15,14 Q15,16 13,16 L3,16 Z M3,12 L15,12 M7,5.5 L11,7.5 L7,9.5 Z" },
            { "calendar", "M3,4 L15,4 L15,16 L3,16 Z M3,7.5 L15,7.5 M6,2 L6,5.5 M12,2 L12,5.5 M6,10.5 L7,10.5 M10.5,10.5 L12,10.5 M6,13 L7,13" },
            { "analytics", "M2.5,2 L2.5,15.5 L16,15.5 M6,12 L6,9 M10,12 L10,5 M14,12 L14,7" },
            { "brand", "M3,3 L15,3 L15,12 L10,12 L6,16 L6,12 L3,12 Z M6,6.5 L12,6.5 M6,9 L10,9" },
            { "settings", "M7.4,1.7 L10.6,1.7 L11,3.6 L12.4,4.4 L14.2,3.8 L15.8,6.5 L14.4,7.8 L14.4,9.5 L15.8,10.8 L14.2,13.5 L12.4,12.9 L11,13.7 L10.6,15.6 L7.4,15.6 L7,13.7 L5.6,12.9 L3.8,13.5 L2.2,10.8 L3.6,9.5 L3.6,7.8 L2.2,6.5 L3.8,3.8 L5.6,4.4 L7,3.6 Z M11.5,8.65 A2.5,2.5 0 1 1 6.5,8.65 A2.5,2.5 0 1 1 11.5,8.65" },
            { "billing", "M2,4 L16,4 L16,14 L2,14 Z M2,7 L16,7 M5,11 L8,11" },
            { "activity", "M1.5,9 L5,9 L7,3 L10.5,15 L13,9 L16.5,9" },
            { "accounts", "M11,5 A3,3 0 1 1 5,5 A3,3 0 1 1 11,5 M2,16 L2,14 Q2,10.5 8,10.5 Q14,10.5 14,14 L14,16 M13,3 Q16,3 16,6 Q16,8.5 13.5,9 M15,11 Q17,12 17,15" },
            { "search", "M12.5,7.5 A5,5 0 1 1 2.5,7.5 A5,5 0 1 1 12.5,7.5 M11.2,11.2 L16,16" },
            { "upload", "M9,12 L9,2 M5.5,5.5 L9,2 L12.5,5.5 M3,11 L3,15 Q3,16 4,16 L14,16 Q15,16 15,15 L15,11" },
            { "play", "M5,2.5 L15,9 L5,15.5 Z" },
            { "heart", "M9,15.5 L3.5,10 Q0.5,7 3,3.8 Q5.6,1.3 9,5 Q12.4,1.3 15,3.8 Q17.5,7 14.5,10 Z" },
            { "comment", "M4,2.5 L14,2.5 Q16,2.5 16,4.5 L16,11.5 Q16,13.5 14,13.5 L8,13.5 L3,16 L3,13.2 Q2,12.8 2,11.5 L2,4.5 Q2,2.5 4,2.5 Z" },
            { "like", "M2,8 L5,8 L5,16 L2,16 Z M7,8 L10,3 Q12,1 12,4 L11.5,7 L15.5,7 Q17,7 16.5,9 L15,15 Q15,16 13.5,16 L7,16 Z" },
            { "share", "M2,12 Q4,7 10,6 L10,2.5 L16,8 L10,13.5 L10,10 Q6,10 2,14 Z" },
            { "clock", "M16,9 A7,7 0 1 1 2,9 A7,7 0 1 1 16,9 M9,4.5 L9,9 L12,11" },
            { "chevron", "M6.5,3.5 L12,9 L6.5,14.5" },
            { "edit", "M3,11.5 L11.7,2.8 Q12.7,1.8 13.7,2.8 L15.2,4.3 Q16.2,5.3 15.2,6.3 L6.5,15 L2.3,15.7 Z M10.8,3.7 L14.3,7.2" },
            { "check", "M3,9 L7,13 L15,5" },
            { "warning", "M9,2 L17,15.5 L1,15.5 Z M9,6.5 L9,10 M9,12.4 L9,12.7" },
            { "error", "M16,9 A7,7 0 1 1 2,9 A7,7 0 1 1 16,9 M9,5 L9,9.5 M9,12 L9,12.3" },
            { "close", "M4,4 L14,14 M14,4 L4,14" }, { "trash", "M3,5 L15,5 M6.5,5 L6.5,3 L11.5,3 L11.5,5 M4.5,5 L5.2,15.1 Q5.3,16 6.3,16 L11.7,16 Q12.7,16 12.8,15.1 L13.5,5 M7.5,8 L7.7,13 M10.5,8 L10.3,13" },
            { "pin", "M6,2.5 L12,2.5 M7,2.5 L7,7 L4.5,10 L4.5,11 L13.5,11 L13.5,10 L11,7 L11,2.5 M9,11 L9,16" },
            { "plus", "M9,3 L9,15 M3,9 L15,9" }, { "download", "M9,2 L9,12 M5.5,8.5 L9,12 L12.5,8.5 M3,12 L3,15 Q3,16 4,16 L14,16 Q15,16 15,15 L15,12" },
            { "folder", "M2,5 L2,15 L16,15 L16,5 L9,5 L7,3 L2,3 Z" },
            { "command", "M10.5,1.5 L3.5,10 L8,10 L7.5,16.5 L14.5,7.5 L10,7.5 Z" },
            { "sync", "M15.5,7 A6.5,6.5 0 0 0 4,4 L2,6 M2,2 L2,6 L6,6 M2.5,11 A6.5,6.5 0 0 0 14,14 L16,12 M12,12 L16,12 L16,16" },
            { "replace", "M3,2 L11,2 L15,6 L15,10 M11,2 L11,6 L15,6 M3,2 L3,16 L9,16 M9,11 L15,11 L13,9 M15,15 L9,15 L11,17" },
            { "stories", "M5,1.5 L13,1.5 Q14.5,1.5 14.5,3 L14.5,15 Q14.5,16.5 13,16.5 L5,16.5 Q3.5,16.5 3.5,15 L3.5,3 Q3.5,1.5 5,1.5 Z M7,4 L11,4 M8,14 L10,14" },
            { "caption-text", "M2,3 L12,3 M7,3 L7,15 M11,8 L17,8 M14,8 L14,15" },
            { "plan", "M3,2 L12,2 L15,5 L15,9 M12,2 L12,5 L15,5 M3,2 L3,16 L9,16 M12,11 L12,17 M9,14 L15,14" }
        };

        /// <summary>
        /// Returns a new element on each call, so the same icon can appear in several places of the
        /// visual tree at once; a WPF element can have only one parent.
        /// </summary>
        public static FrameworkElement Create(string key, double size, Brush stroke)
        {
            // Rejects NaN, infinite, zero and negative sizes before anything is built, because the
            // Viewbox uses size as both its width and its height.
            if (double.IsNaN(size) || double.IsInfinity(size) || size <= 0) throw new ArgumentOutOfRangeException("size");
            // A null stroke falls back to a fixed color, so callers may pass null.
            if (stroke == null) stroke = new SolidColorBrush(Color.FromRgb(78, 91, 111));
            // The canvas stays 18 units whatever size is requested, and the outer Viewbox does the
            // scaling, so path coordinates never change. Hit testing is off so that clicks reach
            // the control that hosts the icon.
            var canvas = new Canvas { Width = 18, Height = 18, IsHitTestVisible = false, SnapsToDevicePixels = false };
            // A null key becomes empty, then surrounding spaces are removed and case is folded, so
            // " Home " and "HOME" both find the home entry.
            string normalized = (key ?? "").Trim().ToLowerInvariant();
            // "caption" has no entry of its own and is drawn with the brand path.
            if (normalized == "caption") normalized = "brand";
            if (normalized == "more")
            {
                // Draws three filled dots instead of a stroked path. Each dot is 1.5 wide, so a
                // left edge and top of 8.25 put the middle dot's centre at 9,9, the centre of the
                // canvas, and the other two sit 4.75 units to either side.
                foreach (double x in new[] { 3.5, 8.25, 13.0 })
                {
                    // The dots take the stroke brush as their fill, so they match the line color
                    // of the other icons.
                    var dot = new System.Windows.Shapes.Ellipse { Width = 1.5, Height = 1.5, Fill = stroke };
                    Canvas.SetLeft(dot, x); Canvas.SetTop(dot, 8.25); canvas.Children.Add(dot);
                }
            }
            else
            {
                // Unknown keys, including the empty string that a null key becomes, draw a square
                // split into quarters instead of throwing.
                string data; if (!Paths.TryGetValue(normalized, out data)) data = "M3,3 L15,3 L15,15 L3,15 Z M9,3 L9,15 M3,9 L15,9";
                // The path string is parsed again on every call. Round caps and joins at thickness
                // 1.6 give every icon the same line style, and the transparent fill keeps closed
                // shapes such as play and heart drawn as outlines.
                var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = stroke, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent };
                canvas.Children.Add(path);
            }
            // Stretch.Uniform scales the 18-unit canvas by size divided by 18 on both axes. For a
            // size of 36, every coordinate doubles.
            return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = canvas, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        }
        /// <summary>
        /// Builds a two-ring focus outline: a 1-unit white border with a 2-unit black border inside
        /// it, set 1 unit in from the control's edge and closed to hit testing.
        /// </summary>
        static Style CreateSharedKeyboardFocusStyle()
        {
            var outer = new FrameworkElementFactory(typeof(Border));
            outer.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
            outer.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            outer.SetValue(Border.BorderBrushProperty, Brushes.White);
            outer.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            outer.SetValue(UIElement.IsHitTestVisibleProperty, false);
            var inner = new FrameworkElementFactory(typeof(Border));
            inner.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            inner.SetValue(Border.BorderBrushProperty, Brushes.Black);
            inner.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            outer.AppendChild(inner);
            // The style and its template target Control, so they can serve as the FocusVisualStyle
            // of any control.
            var style = new Style(typeof(Control));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = outer }));
            // Sealing makes the style read-only, so the one shared static instance cannot be
            // changed after it is built.
            style.Seal();
            return style;
        }

        internal static readonly Style SharedKeyboardFocusStyle = CreateSharedKeyboardFocusStyle();

        // Keyboard focus style for icon action buttons: a small bar along
        // the bottom edge of the button.
        static Style CreateActionKeyboardFocusStyle()
        {
            var visual = new FrameworkElementFactory(typeof(Border));
            visual.SetValue(FrameworkElement.WidthProperty, 14.0);
            visual.SetValue(FrameworkElement.HeightProperty, 3.0);
            visual.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            visual.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
            visual.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 3));
            visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(1.5));
            // The bar color is fixed here and does not follow AppearancePreferences.
            visual.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(94, 117, 148)));
            visual.SetValue(UIElement.IsHitTestVisibleProperty, false);
            var style = new Style(typeof(Control));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = visual }));
            style.Seal();
            return style;
        }

        /// <summary>
        /// Static field initializers run before the class's static fields are first read, so
        /// FocusAction finds this style already built.
        /// </summary>
        internal static readonly Style ActionKeyboardFocusStyle = CreateActionKeyboardFocusStyle();

        // Compact icon button with a visible resting border and a clear
        // hover change.
        public static Button FocusAction(string key, string label, Action action)
        {
            // A 34-unit size, less the template's 1-unit border and 6-unit padding on each side,
            // leaves 20 units inside, enough for the 18-unit icon.
            var b = new Button
            {
                Width = 34, Height = 34, Padding = new Thickness(6),
                Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderBrush = AppearancePreferences.Brush("Border"),
                BorderThickness = new Thickness(1),
                Foreground = AppearancePreferences.Brush("Text"),
                Cursor = Cursors.Hand, FocusVisualStyle = ActionKeyboardFocusStyle
            };
            // The replacement template drops the default button chrome. The border is named Chrome
            // so that the hover trigger can target it by name.
            var chrome = new FrameworkElementFactory(typeof(Border));
            chrome.Name = "Chrome";
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            // Padding, Background and BorderBrush are bound to the button, so later assignments,
            // such as those in DialogAction and SetFocusPin, show through the template.
            chrome.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            chrome.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            chrome.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            // Border thickness is fixed at 1 inside the template, so setting the button's own
            // BorderThickness has no visible effect.
            chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            // Vertical alignment is fixed to centre rather than bound, so the template does not
            // read the button's VerticalContentAlignment.
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chrome.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = chrome };
            // Hover sets the border brush on Chrome itself. A template trigger setter outranks the
            // template binding, so when the pointer leaves, the binding to the button's
            // BorderBrush applies again.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, AppearancePreferences.Brush("Muted"), "Chrome"));
            template.Triggers.Add(hover);
            var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
            // Without a target name, these opacity setters act on the button itself. Pressed fades
            // it to 0.7 and disabled to 0.45.
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7));
            template.Triggers.Add(pressed);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(disabled);
            b.Template = template;
            // The icon receives the Foreground brush as it is at this moment; the brush is passed
            // in, not bound. A later Foreground change therefore does not recolor the icon, and
            // SetFocusPin rebuilds the content after changing Foreground.
            b.Content = Create(key, 18, b.Foreground);
            b.ToolTip = label;
            // The label serves both as tooltip and as the accessible name, since the button shows
            // only an icon.
            AutomationProperties.SetName(b, label);
            // A null action leaves the button with no click handler.
            if (action != null) b.Click += delegate { action(); };
            return b;
        }

        /// <summary>
        /// Starts from FocusAction to reuse its template, focus style, click wiring and accessible
        /// name, then turns the result into a text button. The check icon created there is replaced
        /// by the label.
        /// </summary>
        public static Button DialogAction(string label, Action action, bool primary = false)
        {
            var b = FocusAction("check", label, action);
            // A NaN width lets the button size itself to its text, with MinWidth 82 as a floor.
            // The horizontal padding of 16 reaches the content through the template's Padding
            // binding.
            b.Width = double.NaN; b.Height = 36; b.MinWidth = 82; b.Padding = new Thickness(16, 0, 16, 0); b.FontSize = 12; b.FontWeight = FontWeights.SemiBold;
            b.Background = primary ? AppearancePreferences.Brush("Accent") : AppearancePreferences.Brush("Surface");
            // On the primary variant, the text uses a fixed dark color on the accent background
            // instead of the Text preference.
            b.Foreground = primary ? new SolidColorBrush(Color.FromRgb(20, 33, 55)) : AppearancePreferences.Brush("Text");
            b.BorderBrush = primary ? AppearancePreferences.Brush("Accent") : AppearancePreferences.Brush("Border");
            // The tooltip is cleared because the label is already visible; the accessible name set
            // in FocusAction stays.
            b.Content = label; b.ToolTip = null;
            return b;
        }
        /// <summary>
        /// Restyles a button built by FocusAction to show the pinned or unpinned state. Calling it
        /// again with the other value switches back, and a null button is ignored.
        /// </summary>
        public static void SetFocusPin(Button button, bool pinned)
        {
            if (button == null) return;
            string name = pinned ? "Unpin focus view" : "Pin focus view";
            button.Background = pinned ? AppearancePreferences.Brush("Accent") : Brushes.Transparent;
            // Foreground is set before the icon is rebuilt, because Create uses whatever brush it
            // is handed at that moment.
            button.Foreground = pinned ? new SolidColorBrush(Color.FromRgb(20, 33, 55)) : AppearancePreferences.Brush("Text");
            button.BorderBrush = pinned ? AppearancePreferences.Brush("Accent") : AppearancePreferences.Brush("Border");
            button.Content = Create("pin", 18, button.Foreground); button.ToolTip = name;
            AutomationProperties.SetName(button, name);
            // Help text describes the effect of pinning for assistive tools, while the name states
            // which action a click performs.
            AutomationProperties.SetHelpText(button, pinned ? "Pinned. This creator's selected platforms are remembered." : "Remember this creator's selected platforms.");
        }
    }
}
